/*
 * Drives Harchometer and Detector against a detector file that ExchangeChannel reads. Each test
 * writes a fresh temporary file with serial 34710, one calibration point and the rates, and points
 * PM1406_DEVICE at it. Connect waits for the ready state, Run repeats Program's poll loop, and
 * Dispose closes every Harchometer made and deletes the file. The expected numbers follow from 64
 * channels up to 3200 keV, which makes 50 keV a channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using ExchangeLibrary;
using Instrument;
using Pm1406Library;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The finders share static fields and the detector file is named by an environment variable,
    /// so these tests run one at a time.
    /// </summary>
    [Collection("Detector")]
    public class HarchometerTests : IDisposable
    {
        /// <summary>
        /// With a top energy of 3200 keV, ToChannel gives energy × 64 / 3200, so 400 keV is channel
        /// 8, 800 is 16, 1200 is 24 and 1600 is 32.
        /// </summary>
        private const int Channels = 64;

        private readonly string _device = Path.GetTempFileName();
        /// <summary>
        /// Kept so that Dispose closes each one even when an assertion fails midway.
        /// </summary>
        private readonly List<Harchometer> _harchometers = new List<Harchometer>();

        /// <summary>
        /// 1 count per second in each channel, 2 in the Cs-137 window (channels 8 to 16 for
        /// 400-800 keV) and 3 in the K-40 window (channels 24 to 32 for 1200-1600 keV).
        /// </summary>
        private static readonly double[] Rates = Enumerable.Range(0, Channels)
            .Select(i => (i >= 8 && i <= 16) ? 2.0 : (i >= 24 && i <= 32) ? 3.0 : 1.0).ToArray();

        public HarchometerTests()
        {
            WriteDevice(34710);
            Environment.SetEnvironmentVariable("PM1406_DEVICE", _device);
        }

        public void Dispose()
        {
            _harchometers.ForEach(harchometer => harchometer.Close());
            File.Delete(_device);
        }

        private void WriteDevice(uint serial)
        {
            // Each line holds one key and its numbers; calibration 20 3200 1 1 is temperature 20,
            // top energy 3200 keV and a scale of 1/1, which leaves the channels in place.
            File.WriteAllLines(_device, new[]
                                        {
                                            "serial " + serial, "temperature 20", "sensitivity 1 1 1", "calibration 20 3200 1 1",
                                            "rates " + string.Join(" ", Rates)
                                        });
        }

        private static MySettings Settings()
        {
            // A screening time of 2 seconds keeps each run short.
            return new MySettings(false) {ScreeningTime = 2};
        }

        private Harchometer Connect(MySettings settings)
        {
            var harchometer = new Harchometer();
            _harchometers.Add(harchometer);
            harchometer.Init(settings);
            // Waits at most 5 seconds and then asserts, so a failure reports the state instead of
            // hanging.
            WaitFor(() => harchometer.State == Estate.EstateReady, 5);
            Assert.Equal(Estate.EstateReady, harchometer.State);
            return harchometer;
        }

        private static void Run(Harchometer harchometer, Estate run)
        {
            harchometer.Start(run);
            do
            {
                Thread.Sleep(1000);
                harchometer.GetMeasurement();
            } while (!harchometer.IsComplete());
            harchometer.Stop();
        }

        private static void WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && (DateTime.Now < end))
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void FindsConnectsAndLosesTheDetector()
        {
            var harchometer = Connect(Settings());
            Assert.Equal("34710", harchometer.Serial);

            // Deleting the file makes IsConnected false; the detector is given 12 seconds to fall
            // back to the none state.
            File.Delete(_device);
            WaitFor(() => harchometer.State == Estate.EstateNone, 12);
            Assert.Equal(Estate.EstateNone, harchometer.State);
        }

        [Fact]
        public void NeverConnectsAnotherSerial()
        {
            // The file now holds serial 34711, and the test expects it never to be connected:
            // after 2 seconds the state is still none and Serial is null.
            WriteDevice(34711);
            var harchometer = new Harchometer();
            _harchometers.Add(harchometer);

            Thread.Sleep(2000);
            Assert.Equal(Estate.EstateNone, harchometer.State);
            Assert.Null(harchometer.Serial);
        }

        [Fact]
        public void BackgroundRunGivesTheWindowRates()
        {
            var harchometer = Connect(Settings());

            harchometer.Start(Estate.EstateBkg);
            // Assert.Throws wants exactly Exception, not a derived type, from a second Start
            // during a run.
            Assert.Throws<Exception>(() => harchometer.Start(Estate.EstateBkg));
            harchometer.Stop();
            WaitFor(() => harchometer.State == Estate.EstateReady, 5);

            Run(harchometer, Estate.EstateBkg);
            // Nine window channels at 2 counts a second give 18 cps; nine at 3 give 27.
            Assert.Equal(18, harchometer.GetCps(MeasValue.MeasValueCs137));
            Assert.Equal(27, harchometer.GetCps(MeasValue.MeasValueK40));
            WaitFor(() => harchometer.State == Estate.EstateReady, 5);
            Assert.Equal(Estate.EstateReady, harchometer.State);

            // Close right after Stop: the checker that Stop asked for must not start afterwards.
            harchometer.Start(Estate.EstateBkg);
            harchometer.Stop();
            harchometer.Close();
            Thread.Sleep(1000);
            Assert.Equal(Estate.EstateBkg, harchometer.State);
        }

        [Fact]
        public void SampleRunGivesTheActivities()
        {
            var settings = Settings();
            // A background of 5 cps for Cs-137 and 4 for K-40, with no spectrum.
            settings.StoreBackground(100, 5, 4, null);
            var harchometer = Connect(settings);
            harchometer.Density = 1.5;

            Run(harchometer, Estate.EstateActivity);
            // The background is weighted by exp(1.5 × -0.043) ≈ 0.9375, giving (18 - 4.688) /
            // 0.004845 ≈ 2748 Bq/kg.
            Assert.Equal((18 - Math.Exp(1.5 * -0.043) * 5) / (1.5 * 0.00323), harchometer.GetActivity(MeasValue.MeasValueCs137), 6);
            Assert.Equal((27 - Math.Exp(1.5 * 0.117) * 4) / (1.5 * 0.000124), harchometer.GetActivity(MeasValue.MeasValueK40), 6);
        }

        [Fact]
        public void SpectrumAndWindowsAreGivenAndStored()
        {
            var harchometer = Connect(Settings());
            Run(harchometer, Estate.EstateBkg);

            // Pm1406Lib counts each rate times whole seconds, so every channel holds its rate
            // times TimeCurrent.
            Assert.Equal(Rates.Select(rate => (uint) rate * harchometer.TimeCurrent), harchometer.Spectrum);
            Assert.Equal(Enumerable.Range(8, 9).Concat(Enumerable.Range(24, 9)).Select(i => (uint) i), harchometer.ROI);

            var file = Path.GetTempFileName();
            harchometer.StoreSpectrumToFile(file);
            var lines = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Equal("serial 34710", lines[0]);
            // Three header lines (serial, time and temperature), then one line per channel.
            Assert.Equal(3 + Channels, lines.Length);
            // Channel 8 sits after the three header lines, and its energy is 8 × 3200 / 64 = 400
            // keV.
            Assert.Equal("8 400 " + 2 * harchometer.TimeCurrent, lines[3 + 8]);
            // The file was deleted, so the folder in this path does not exist; ThrowsAny accepts
            // any IOException subtype.
            Assert.ThrowsAny<IOException>(() => harchometer.StoreSpectrumToFile(Path.Combine(file, "spectrum.txt")));
        }

        [Fact]
        public void DetectorCountsEachReadsIncreaseOnce()
        {
            var exchange = new ExchangeChannel();
            exchange.OpenDevice(0);
            // Detector is driven directly, on the channel's first device, with windows given in
            // keV after ReadParams.
            var detector = new Detector(new Pm1406Lib(exchange));
            detector.ReadParams();
            detector.EnergyRangeForCps[MeasValue.MeasValueCs137] = new double[] {400, 800};
            detector.EnergyRangeForCps[MeasValue.MeasValueK40] = new double[] {1200, 1600};

            detector.StartMeasurement();
            Thread.Sleep(1100);
            detector.ProcessSpectrum();
            // Time is read in whole seconds: the first two reads both see 1 second and the third
            // sees 2, so a TimeStorage of 2 shows that the repeated read added nothing.
            detector.ProcessSpectrum();
            Thread.Sleep(1000);
            detector.ProcessSpectrum();

            Assert.Equal(2u, detector.TimeStorage);
            Assert.Equal(18, detector.GetCps(MeasValue.MeasValueCs137));
            Assert.Equal(27, detector.GetCps(MeasValue.MeasValueK40));
        }
    }
}
