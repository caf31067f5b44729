/*
 * Keeps the detector-side state of a measurement. Each ProcessSpectrum reads the hardware
 * spectrum, takes its difference from the previous read, scales it by the calibration point for
 * its temperature, and adds the counts in the Cs-137 and K-40 energy windows and the spectrum time
 * to running totals, which GetCps divides. The latest spectrum and the window channels are also
 * offered for display and for writing to a file. ReadParams must run before processing, as it
 * loads the calibration, and EnergyRangeForCps must hold real windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using ExchangeLibrary;
using Pm1406Library;

using DataLogger;

namespace Instrument
{
    public enum MeasValue
    {
        MeasValueK40, MeasValueCs137
    }

    public class Detector
    {
        private readonly Pm1406Lib _hardware;

        public string Serial { get; private set; }

        private EnergyCalibration Calibration { get; set; }

        /// <summary>
        /// Window counts summed over every spectrum processed since the last clear; TimeStorage
        /// sums their spectrum times.
        /// </summary>
        private Dictionary<MeasValue, UInt32> CountsStorage
        {
            get;set;
        }

        public Dictionary<Ajustments, double> AdjustValues { get; private set; }

        /// <summary>
        /// Energy limits {low, high} per window; the {0, 0} set below makes ProcessStorage throw
        /// until real limits are set.
        /// </summary>
        public Dictionary<MeasValue, double[]> EnergyRangeForCps
        {
            get; set;
        }

        public uint TimeStorage { get; private set; }

        private SpectrumDataBase Spectrum { get; set; }

        /// <summary>
        /// The last spectrum read from the hardware, unscaled; the next read is reduced by it so
        /// only the new part is counted.
        /// </summary>
        private SpectrumDataBase LastSpectrum { get; set; }

        public Detector(Pm1406Lib hardware)
        {
            _hardware = hardware;

            EnergyRangeForCps = new Dictionary<MeasValue, double[]>
                                {
                                    {MeasValue.MeasValueCs137, new double[]{0, 0}}, {MeasValue.MeasValueK40, new double[]{0, 0}}
                                };
            AdjustValues = new Dictionary<Ajustments, double>
                           {
                               {Ajustments.AdjEffCs, 1}, 
                               {Ajustments.AdjEffK, 1}, 
                               {Ajustments.AdjInflKtoCs, 1}, 
                           };

            ClearStorage();
        }

        private void ClearStorage()
        {
            CountsStorage = new Dictionary<MeasValue, uint>
                            {
                                {MeasValue.MeasValueCs137, 0}, {MeasValue.MeasValueK40, 0},
                            };
            TimeStorage = 0;
            Spectrum = null;
            // LastSpectrum is dropped with the totals, so the next difference is not taken against
            // a read from before the clear.
            LastSpectrum = null;
        }

        public void ReadParams()
        {
            Calibration = _hardware.ReadCalibrations();
            Serial = _hardware.ReadSerialNumber();

            // Hardware indices 0, 1 and 2 feed the Cs-137 efficiency, K-40 efficiency and K-to-Cs
            // influence adjustments in turn.
            AdjustValues[Ajustments.AdjEffCs] = _hardware.ReadSensivity(0);
            AdjustValues[Ajustments.AdjEffK] = _hardware.ReadSensivity(1);
            AdjustValues[Ajustments.AdjInflKtoCs] = _hardware.ReadSensivity(2);
        }

        public void ClearData()
        {
            ClearStorage();

            Serial = null;
            // Without a calibration, spectra can't be processed, shown or written until ReadParams
            // runs again.
            Calibration = null;
        }

        public void ProcessSpectrum()
        {
            var readSpectrum = _hardware.ReadSpectrum(false);

            // Only the part gathered since the previous read goes into the totals.
            Spectrum = readSpectrum.Subtract(LastSpectrum);

            Spectrum.Temperature = _hardware.GetTemperature();

            ProcessStorage();

            // Advanced only after ProcessStorage succeeds, so if it throws, the next difference is
            // taken against the older spectrum and covers both intervals.
            LastSpectrum = readSpectrum;
        }

        public void StartMeasurement(bool bClear = true)
        {
            // With bClear false the hardware spectrum and the totals carry on, so a measurement
            // resumes rather than restarts.
            if (bClear)
            {
                _hardware.ClearStatistics();

                _hardware.ClearSpectrum();
                ClearStorage();
            }

            _hardware.StartSpectrum();
        }

        public double GetCps(MeasValue measValue)
        {
            try
            {
                // Example: 1200 window counts over a summed time of 600 give 2.0.
                return CountsStorage[measValue]/(double) TimeStorage;
            }
            catch
            {
                return 0;
            }
        }

        public List<uint> GetWindowChannels()
        {
            if ((Calibration == null) || (LastSpectrum == null) || (LastSpectrum.Data == null))
                return null;

            var point = Calibration.GetByTemperature(LastSpectrum.Temperature);

            List<uint> listWindow = new List<uint>();
            // The upper bound is recomputed on every pass; both windows go into one list, so
            // overlapping windows list a channel twice.
            for (uint i =  point.ToChannel(EnergyRangeForCps[MeasValue.MeasValueCs137].Min(), (uint) LastSpectrum.Data.Length);
                 i <= point.ToChannel(EnergyRangeForCps[MeasValue.MeasValueCs137].Max(), (uint)LastSpectrum.Data.Length); i++)
            {
                listWindow.Add(i);
            }
            for (uint i = point.ToChannel(EnergyRangeForCps[MeasValue.MeasValueK40].Min(), (uint)LastSpectrum.Data.Length);
                 i <= point.ToChannel(EnergyRangeForCps[MeasValue.MeasValueK40].Max(), (uint)LastSpectrum.Data.Length); i++)
            {
                listWindow.Add(i);
            }

            return listWindow;
        }

        public uint[] GetSpectrumData()
        {
            try
            {
                SpectrumDataBase sp = LastSpectrum.Copy();
                var point = Calibration.GetByTemperature(sp.Temperature);
                // Scaled on the result of Copy rather than on LastSpectrum, which ProcessSpectrum
                // needs unscaled for its next difference; a null LastSpectrum or Calibration ends
                // in the catch and null.
                sp.Scale(point.nScale1, point.nScale2);

                return sp.Data;
            }
            catch
            {
                return null;
            }
        }

        private void ProcessStorage()
        {
            // A window narrower than 0.1 counts as unset, and this exception reaches the caller of
            // ProcessSpectrum.
            if ((Math.Abs(EnergyRangeForCps[MeasValue.MeasValueCs137].Max() -
                EnergyRangeForCps[MeasValue.MeasValueCs137].Min()) < 0.1) ||
               (Math.Abs(EnergyRangeForCps[MeasValue.MeasValueK40].Max() -
                EnergyRangeForCps[MeasValue.MeasValueK40].Min()) < 0.1))
            {
                throw new Exception();
            }

            SpectrumDataBase sp = Spectrum.Copy();
            var point = Calibration.GetByTemperature(sp.Temperature);
            sp.Scale(point.nScale1, point.nScale2);

            CountsStorage[MeasValue.MeasValueCs137] +=
                CalculateNumber(sp, new[]
                                        {point.ToChannel(EnergyRangeForCps[MeasValue.MeasValueCs137].Min(), (uint) sp.Data.Length),
                                        point.ToChannel(EnergyRangeForCps[MeasValue.MeasValueCs137].Max(), (uint) sp.Data.Length)});
            CountsStorage[MeasValue.MeasValueK40] +=
                CalculateNumber(sp, new[]
                                        {point.ToChannel(EnergyRangeForCps[MeasValue.MeasValueK40].Min(), (uint) sp.Data.Length),
                                        point.ToChannel(EnergyRangeForCps[MeasValue.MeasValueK40].Max(), (uint) sp.Data.Length)});

            TimeStorage += sp.Time;
        }

        private uint CalculateNumber(SpectrumDataBase spectrum, uint[] range)
        {
            uint count;
            try
            {
                // A null range means the whole spectrum, channels 0 to Length - 1.
                uint[] windowRange = range ?? new uint[]{0, (uint) (spectrum.Data.Length - 1)};

                // Both limits on one channel, or a spectrum with time 0, count nothing; these and
                // any failure in CountsInRange give 0 rather than an exception.
                if (Math.Abs(windowRange.Max() - windowRange.Min()) < 0.1)
                {
                    throw new Exception();
                }            
                
                if (spectrum.Time == 0)
                {
                    throw new Exception();
                }

                count = spectrum.CountsInRange(windowRange);
            }
            catch (Exception)
            {
                count = 0;
            }

            return count;
        }

        public void WriteSpectrum(string filename)
        {
            if (string.IsNullOrEmpty(filename) ||
                (LastSpectrum == null) || (Calibration == null))
            {
                return;
            }
            // Starts as StreamWriter.Null so the catch closes only a writer that was actually
            // opened, before the failure is passed on to the caller.
            StreamWriter sw = StreamWriter.Null;
            try
            {
                sw = new StreamWriter(filename, false, Encoding.ASCII);
                _hardware.WriteSpectrumToFile(sw, LastSpectrum, Calibration.GetByTemperature(LastSpectrum.Temperature), Serial);
                sw.Close();
            }
            catch (Exception)
            {
                if (StreamWriter.Null != sw)
                {
                    sw.Close();
                }
                throw;
            }
        }
    }
}
