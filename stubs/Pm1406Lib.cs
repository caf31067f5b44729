// Stand-in for the detector's library Pm1406Library and for the detector itself, not this program's
// code: every call reads the detector file that the channel has open.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using ExchangeLibrary;

namespace Pm1406Library
{
    public class Pm1406Lib
    {
        private readonly ExchangeChannel _exchange;

        /// <summary>
        /// When the spectrum's accumulation started; null while the spectrum is clear.
        /// </summary>
        private DateTime? _spectrumStarted;

        public Pm1406Lib(ExchangeChannel exchange)
        {
            _exchange = exchange;
        }

        public void CheckConnected()
        {
            if (!_exchange.IsConnected())
            {
                throw new IOException("The detector is not connected");
            }
        }

        /// <summary>
        /// What the detector says of itself, key by key.
        /// </summary>
        public ILookup<string, double[]> GetDeviceInfo()
        {
            CheckConnected();
            return ExchangeChannel.Read(_exchange.OpenedDevice);
        }

        public string ReadSerialNumber()
        {
            return ((uint) GetDeviceInfo()["serial"].First()[0]).ToString(CultureInfo.InvariantCulture);
        }

        public EnergyCalibration ReadCalibrations()
        {
            return new EnergyCalibration(GetDeviceInfo()["calibration"]
                .Select(point => new CalibrationPoint(point[0], point[1], (uint) point[2], (uint) point[3])));
        }

        public double ReadSensivity(int index)
        {
            return GetDeviceInfo()["sensitivity"].First()[index];
        }

        public double GetTemperature()
        {
            return GetDeviceInfo()["temperature"].First()[0];
        }

        /// <summary>
        /// The stand-in keeps no statistics beside the spectrum; the detector must still answer.
        /// </summary>
        public void ClearStatistics()
        {
            CheckConnected();
        }

        public void ClearSpectrum()
        {
            CheckConnected();
            _spectrumStarted = null;
        }

        public void StartSpectrum()
        {
            CheckConnected();
            _spectrumStarted = DateTime.Now;
        }

        /// <summary>
        /// The cumulative spectrum: each channel's rate times the whole seconds since StartSpectrum.
        /// The program only passes false, which the stand-in does not look at.
        /// </summary>
        public SpectrumDataBase ReadSpectrum(bool bReset)
        {
            var device = GetDeviceInfo();
            var time = (_spectrumStarted == null) ? 0 : (uint) (DateTime.Now - _spectrumStarted.Value).TotalSeconds;
            return new SpectrumDataBase
                   {
                       Data = device["rates"].First().Select(rate => (uint) (rate * time)).ToArray(),
                       Time = time,
                       Temperature = device["temperature"].First()[0]
                   };
        }

        public void WriteSpectrumToFile(StreamWriter writer, SpectrumDataBase spectrum, CalibrationPoint point, string serial)
        {
            writer.WriteLine("serial " + serial);
            writer.WriteLine("time " + spectrum.Time);
            writer.WriteLine("temperature " + spectrum.Temperature.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < spectrum.Data.Length; i++)
            {
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
                                               i, i * point.TopEnergy / spectrum.Data.Length, spectrum.Data[i]));
            }
        }
    }
}
