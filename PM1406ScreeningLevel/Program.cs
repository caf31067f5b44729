/*
 * Runs the command line: lang stores or shows the language, bkg measures and saves a background,
 * and measure DENSITY [FILE] measures a sample, prints its activities and can write its spectrum.
 * Run takes a Harchometer through Init, ready, Start, a once-a-second poll until IsComplete, Stop,
 * the report, ready again and Close. The exit code is 0 on success and 1 on a usage error, a
 * missing background, or a failed save or write.
 */
using System;
using System.Globalization;
using System.Threading;

using Instrument;

namespace PM1406ScreeningLevel
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            ProgramSettings.SetLocale();

            // With no arguments the switch gets null and falls through to the usage text.
            switch (args.Length > 0 ? args[0] : null)
            {
                case "lang":
                    if (args.Length > 1)
                    {
                        // Any value other than "ja" stores ENGLISH, so "lang fr" stores English;
                        // SetLocale runs again so the new choice applies at once.
                        ProgramSettings.StoreLocale((int) (args[1] == "ja" ? Constants.Language.JAPAN : Constants.Language.ENGLISH));
                        ProgramSettings.SetLocale();
                    }
                    // Without a value, lang only prints; the stored int is cast back to the enum
                    // so its name prints, for example "JAPAN (ja)".
                    Console.WriteLine("Language: " + (Constants.Language) ProgramSettings.GetLocale() + " (" + ProgramSettings.GetLocalePath() + ")");
                    return 0;
                case "bkg":
                    return Run(Estate.EstateBkg, args);
                case "measure":
                    // measure with no density falls out of the switch to the usage text and exit
                    // code 1.
                    if (args.Length > 1)
                    {
                        return Run(Estate.EstateActivity, args);
                    }
                    break;
            }
            Console.WriteLine("Usage: PM1406ScreeningLevel lang [ja|en] | bkg | measure DENSITY [FILE]");
            return 1;
        }

        /// <summary>
        /// One run of the detector, a background or a sample, from connecting to closing.
        /// </summary>
        private static int Run(Estate run, string[] args)
        {
            var settings = new MySettings(true);
            // Checked before the detector is touched, so a missing background fails at once.
            if ((run == Estate.EstateActivity) && !settings.IsBkgMeasured())
            {
                Console.WriteLine("The background must be measured first: run bkg.");
                return 1;
            }

            var harchometer = new Harchometer();
            harchometer.Init(settings);
            // Waits with no time limit until the detector reports ready.
            WaitReady(harchometer);
            Console.WriteLine("Detector " + harchometer.Serial);

            if (run == Estate.EstateActivity)
            {
                // The invariant culture makes "1.5" parse the same way under either language.
                harchometer.Density = double.Parse(args[1], CultureInfo.InvariantCulture);
            }
            harchometer.Start(run);
            // Sleeps before each read, so at least one reading is taken even if the run is already
            // complete.
            do
            {
                Thread.Sleep(1000);
                harchometer.GetMeasurement();
                Console.WriteLine(harchometer.TimeCurrent + " / " + harchometer.TimeMax + " s");
            } while (!harchometer.IsComplete());
            harchometer.Stop();

            var result = 0;
            if (run == Estate.EstateBkg)
            {
                var stored = settings.StoreBackground(harchometer.TimeCurrent, harchometer.GetCps(MeasValue.MeasValueCs137),
                                                      harchometer.GetCps(MeasValue.MeasValueK40), harchometer.Spectrum);
                Console.WriteLine("Background Cs-137: " + settings.BkgValueCs + " cps, K-40: " + settings.BkgValueK + " cps");
                Console.WriteLine("Previous background Cs-137: " + harchometer.BkgPrevious + " cps");
                // StoreBackground returns false when the file cannot be written; the values are
                // still printed and the detector is still closed.
                if (!stored)
                {
                    Console.WriteLine("The background could not be saved in " + MySettings.GetFileName());
                    result = 1;
                }
            }
            else
            {
                Console.WriteLine("Cs-137: " + harchometer.GetActivity(MeasValue.MeasValueCs137) + " Bq/kg");
                Console.WriteLine("K-40: " + harchometer.GetActivity(MeasValue.MeasValueK40) + " Bq/kg");
                Console.WriteLine("Screening level: " + harchometer.ScreeningLevel + " Bq/kg, minimum detectable: " + harchometer.MinDetect + " Bq/kg");
                Console.WriteLine("ROI channels: " + string.Join(" ", harchometer.ROI));
                if (args.Length > 2)
                {
                    // A write failure is reported and sets the exit code to 1, but it does not
                    // skip Close.
                    try
                    {
                        harchometer.StoreSpectrumToFile(args[2]);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("The spectrum could not be written: " + e.Message);
                        result = 1;
                    }
                }
            }

            WaitReady(harchometer);
            harchometer.Close();
            return result;
        }

        /// <summary>
        /// Prints its message at most once, then polls every 100 ms with no time limit.
        /// </summary>
        private static void WaitReady(IHarch harchometer)
        {
            if (harchometer.State != Estate.EstateReady)
            {
                Console.WriteLine("Waiting for the detector...");
            }
            while (harchometer.State != Estate.EstateReady)
            {
                Thread.Sleep(100);
            }
        }
    }
}
