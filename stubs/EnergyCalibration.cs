// Stand-in for the energy calibration of the detector's library Pm1406Library, not this program's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pm1406Library
{
    public class EnergyCalibration
    {
        private readonly List<CalibrationPoint> _points;

        public EnergyCalibration(IEnumerable<CalibrationPoint> points)
        {
            _points = points.ToList();
        }

        /// <summary>
        /// The point whose temperature is nearest.
        /// </summary>
        public CalibrationPoint GetByTemperature(double temperature)
        {
            return _points.OrderBy(point => Math.Abs(point.Temperature - temperature)).First();
        }
    }

    /// <summary>
    /// One calibration point: at its temperature the top of the scale is TopEnergy keV.
    /// </summary>
    public class CalibrationPoint
    {
        public double Temperature { get; private set; }
        public double TopEnergy { get; private set; }
        public uint nScale1 { get; private set; }
        public uint nScale2 { get; private set; }

        public CalibrationPoint(double temperature, double topEnergy, uint scale1, uint scale2)
        {
            Temperature = temperature;
            TopEnergy = topEnergy;
            nScale1 = scale1;
            nScale2 = scale2;
        }

        public uint ToChannel(double energy, uint channels)
        {
            return (uint) Math.Min(energy * channels / TopEnergy, channels - 1);
        }
    }
}
