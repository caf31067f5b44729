/*
 * Runs the built program under mono as a child process, with HOME and XDG_DATA_HOME pointing at a
 * fresh temporary folder so its settings and language stay apart from the user's. The constructor
 * writes the settings file where the program is expected to find it, and the tests read it back to
 * check what bkg stored. Detector files are named relative to the test folder, which is the
 * child's working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

using Instrument;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built program under mono with its own home folder and a settings file whose runs
    /// take 2 seconds.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string _home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _settingsFile;

        public ProgramTests()
        {
            // Under XDG_DATA_HOME, the program's settings file is expected at
            // PM1406ScreeningLevel/PM1406ScreeningLevel.xml.
            var dataPath = Path.Combine(_home, "data", "PM1406ScreeningLevel");
            Directory.CreateDirectory(dataPath);
            _settingsFile = Path.Combine(dataPath, "PM1406ScreeningLevel.xml");
            using (var writer = new StreamWriter(_settingsFile))
            {
                new XmlSerializer(typeof(MySettings)).Serialize(writer, new MySettings(false) {ScreeningTime = 2});
            }
        }

        public void Dispose()
        {
            Directory.Delete(_home, true);
        }

        /// <summary>
        /// running is called once the program has printed the detector, after it has read the
        /// settings.
        /// </summary>
        private string Run(int exitCode, string device, string arguments, Action running = null)
        {
            var start = new ProcessStartInfo("mono", "PM1406ScreeningLevel.exe " + arguments)
                        {
                            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                            UseShellExecute = false,
                            RedirectStandardOutput = true
                        };
            // An empty device name gives an empty DeviceList, which is all that lang needs.
            start.EnvironmentVariables["PM1406_DEVICE"] = device;
            start.EnvironmentVariables["HOME"] = _home;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(_home, "data");
            using (var process = Process.Start(start))
            {
                var output = "";
                // Only with a callback: lines are read until "Detector" appears, so the callback
                // runs mid-run, after the settings were read and before the run ends.
                while ((running != null) && !output.Contains("Detector") && !process.StandardOutput.EndOfStream)
                {
                    output += process.StandardOutput.ReadLine() + "\n";
                }
                running?.Invoke();
                output += process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The output is the failure message, so a wrong exit code shows what the program
                // printed.
                Assert.True(exitCode == process.ExitCode, output);
                return output;
            }
        }

        [Fact]
        public void MeasureNeedsTheBackgroundThatBkgStores()
        {
            // The settings written by the constructor hold no background yet.
            Assert.Contains("background must be measured first", Run(1, "background.txt", "measure 1"));

            Run(0, "background.txt", "bkg");
            var settings = ReadSettings();
            Assert.Equal(9, settings.BkgValueCs);
            Assert.Equal(9, settings.BkgValueK);
            // The stored time equals the 2-second screening time.
            Assert.Equal(2u, settings.BkgTime);

            var output = Run(0, "sample.txt", "measure 1");
            // (9 - exp(-0.043) * 9) / 0.00323: the sample's window rates are 1.02, which count 1 a second over 2 seconds.
            Assert.Contains("Cs-137: 117.27", output);
            // Against a background of 9, the sample's 9 cps give 9 - exp(0.117) × 9, which is
            // below zero, so K-40 is clamped to 0.
            Assert.Contains("K-40: 0 Bq/kg", output);

            // A background that cannot be saved is reported as such.
            Assert.Contains("could not be saved", Run(1, "background.txt", "bkg", () =>
                                                                                {
                                                                                    // Swapping the file for a folder of the same name
                                                                                    // after the settings were read makes the save at the
                                                                                    // end fail.
                                                                                    File.Delete(_settingsFile);
                                                                                    Directory.CreateDirectory(_settingsFile);
                                                                                }));

            // A settings file that cannot be read is written anew with the defaults.
            Directory.Delete(_settingsFile);
            File.WriteAllText(_settingsFile, "garbage");
            // The rewritten defaults hold no background either, so measure still exits with 1.
            Run(1, "sample.txt", "measure 1");
            Assert.Equal(5400u, ReadSettings().ScreeningTime);
        }

        private MySettings ReadSettings()
        {
            using (var reader = File.OpenText(_settingsFile))
            {
                return (MySettings) new XmlSerializer(typeof(MySettings)).Deserialize(reader);
            }
        }

        [Fact]
        public void LangStoresTheLanguage()
        {
            // The language persists between processes through the shared home folder.
            Run(0, "", "lang ja");
            Assert.Contains("JAPAN (ja)", Run(0, "", "lang"));
            Assert.Contains("ENGLISH (en)", Run(0, "", "lang en"));
            Assert.Contains("ENGLISH (en)", Run(0, "", "lang"));
        }
    }
}
