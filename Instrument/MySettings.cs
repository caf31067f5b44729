/*
 * Holds the instrument settings and keeps them as XML in a per-user folder named after the entry
 * assembly. The loading constructor copies every property from a deserialized instance; any
 * failure, including a missing or unreadable file or bLoad false, sets built-in defaults and
 * writes them straight back. StoreBackground and Store later rewrite the whole file from the
 * current values.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Instrument
{
    public class MySettings
    {
        private MySettings() {}

        public MySettings(bool bLoad)
        {
            try
            {
                // bLoad false takes the same path as a failed load, so the file is overwritten
                // with defaults.
                if (!bLoad)
                    throw new Exception();

                // With DTDs prohibited and no resolver, a file containing a DTD fails to load and
                // falls back to the defaults.
                XmlReader reader = new XmlTextReader(GetFileName())
                                       {
                                           DtdProcessing = DtdProcessing.Prohibit,
                                           XmlResolver = null
                                       };
                XmlSerializer xmlSer = new XmlSerializer(typeof (MySettings));
                MySettings settings;
                // Closed even when the file cannot be read, so Store below can write it anew.
                using (reader)
                {
                    settings = (MySettings) xmlSer.Deserialize(reader);
                }

                // Properties are copied only after the whole file deserialized, so a failed load
                // never leaves a mix of file and default values.
                WindowHiCs = settings.WindowHiCs;
                WindowLoCs = settings.WindowLoCs;
                WindowHiK = settings.WindowHiK;
                WindowLoK = settings.WindowLoK;
                ScreeningLevel = settings.ScreeningLevel;
                ScreeningTime = settings.ScreeningTime;
                MinDetect = settings.MinDetect;
                BkgValueK = settings.BkgValueK;
                BkgValueCs = settings.BkgValueCs;
                BkgTime = settings.BkgTime;
                PreviousBkgValue = settings.PreviousBkgValue;
                AllowKInfluance = settings.AllowKInfluance;
                InfluenceCoeffK1 = settings.InfluenceCoeffK1;
                InfluenceCoeffK2 = settings.InfluenceCoeffK2;
                ShieldingFactorCs = settings.ShieldingFactorCs;
                ShieldingFactorK = settings.ShieldingFactorK;
                DetectionEfficiencyCs = settings.DetectionEfficiencyCs;
                DetectionEfficiencyK = settings.DetectionEfficiencyK;
                BkgSpectrum = settings.BkgSpectrum;
            }
            catch (Exception)
            {
                WindowHiCs = 800;
                WindowLoCs = 400;
                WindowHiK = 1600;
                WindowLoK = 1200;
                ScreeningLevel = 50;
                ScreeningTime = 5400;
                MinDetect = 25;
                // Background values of -1 and a BkgTime of 0 mark the background as not yet
                // measured for IsBkgMeasured; BkgSpectrum is left unset here.
                BkgValueK = -1;
                BkgValueCs = -1;
                BkgTime = 0;
                PreviousBkgValue = -1;
                AllowKInfluance = false;
                InfluenceCoeffK1 = -0.0012;
                InfluenceCoeffK2 = 0.9735;
                ShieldingFactorCs = -0.043;
                ShieldingFactorK = 0.117;
                DetectionEfficiencyCs = 0.00323;
                DetectionEfficiencyK = 0.000124;

                // A corrupt or unreadable file is thereby replaced with the defaults; a failed
                // write only makes Store return false.
                Store();
            }
        }

        [XmlElement]
        public double WindowHiCs { get; set; }
        [XmlElement]
        public double WindowLoCs { get; set; }
        [XmlElement]
        public double WindowHiK { get; set; }
        [XmlElement]
        public double WindowLoK { get; set; }
        [XmlElement]
        public double ScreeningLevel { get; set; }
        [XmlElement]
        public UInt32 ScreeningTime { get; set; }
        [XmlElement]
        public double MinDetect { get; set; }
        [XmlElement]
        public double BkgValueK { get; set; }
        [XmlElement]
        public double BkgValueCs { get; set; }
        [XmlElement]
        public UInt32 BkgTime { get; set; }
        [XmlElement]
        public double PreviousBkgValue { get; set; }
        [XmlElement]
        public bool AllowKInfluance { get; set; }
        [XmlElement]
        public double InfluenceCoeffK1 { get; set; }
        [XmlElement]
        public double InfluenceCoeffK2 { get; set; }
        [XmlElement]
        public double ShieldingFactorCs { get; set; }
        [XmlElement]
        public double ShieldingFactorK { get; set; }
        [XmlElement]
        public double DetectionEfficiencyCs { get; set; }
        [XmlElement]
        public double DetectionEfficiencyK { get; set; }
        [XmlElement]
        public UInt32[] BkgSpectrum { get; set; }

        public bool IsBkgMeasured()
        {
            // Example: the defaults give false; a StoreBackground with nonnegative rates and a
            // nonzero time gives true.
            return (BkgValueCs >= 0) && (BkgTime > 0) && (BkgValueK >= 0);
        }

        public bool StoreBackground(UInt32 time, double cpsCs, double cpsK, UInt32[] spe)
        {
            // The Cs-137 background in force before this call moves to PreviousBkgValue first.
            PreviousBkgValue = BkgValueCs;
            BkgValueK = cpsK;
            BkgValueCs = cpsCs;
            BkgTime = time;
            BkgSpectrum = spe;

            // The file holds the new background only when this returns true.
            return Store();
        }

        /// <summary>
        /// Returns false when the file could not be written; the values in memory stay as they are.
        /// </summary>
        public bool Store()
        {
            try
            {
                // XmlTextWriter replaces any existing file, writing UTF-16 as Encoding.Unicode
                // selects.
                XmlWriter writer = new XmlTextWriter(GetFileName(), Encoding.Unicode);
                XmlSerializer xmlSer = new XmlSerializer(typeof (MySettings));
                using (writer)
                {
                    xmlSer.Serialize(writer, this);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string GetFileName()
        {
            // The entry assembly's CodeBase without its extension names the file, e.g. a CodeBase
            // ending in App.exe gives App.xml in the folder GetDataPath returns.
            var exeName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().CodeBase) ??
                          Assembly.GetEntryAssembly().GetName().Name;
            return Path.Combine(GetDataPath(), exeName + ".xml");
        }

        public static string GetDataPath()
        {
            var exeName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().CodeBase) ??
                          Assembly.GetEntryAssembly().GetName().Name;
            // Example: entry assembly App gives the folder App under the user's local application
            // data folder, created below if absent, so the path exists before Store writes.
            string ucRegDataPath = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), exeName);
            if (!Directory.Exists(ucRegDataPath))
            {
                Directory.CreateDirectory(ucRegDataPath);
            }
            return ucRegDataPath;
        }
    }
}
