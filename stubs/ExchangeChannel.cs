// Stand-in for the detector's library ExchangeLibrary and for the detector itself, not this
// program's code: the detector is a plain text file named by the environment variable PM1406_DEVICE.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ExchangeLibrary
{
    public class ExchangeChannel
    {
        /// <summary>
        /// The file of the device opened last, or null before any open.
        /// </summary>
        internal string OpenedDevice { get; private set; }

        public string ConnectedSerial { get; set; }

        /// <summary>
        /// The attached detectors: the file named by PM1406_DEVICE while it exists.
        /// </summary>
        public List<string> DeviceList
        {
            get
            {
                var devices = new List<string>();
                var path = Environment.GetEnvironmentVariable("PM1406_DEVICE");
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    devices.Add(path);
                }
                return devices;
            }
        }

        public uint OpenDevice(uint index)
        {
            var devices = DeviceList;
            if (index >= devices.Count)
            {
                return uint.MaxValue;
            }
            OpenedDevice = devices[(int) index];
            return index;
        }

        public bool IsConnected()
        {
            return (OpenedDevice != null) && File.Exists(OpenedDevice);
        }

        public int FindConnected(uint[] serials)
        {
            return DeviceList.Count(path => serials.Contains((uint) Read(path)["serial"].First()[0]));
        }

        /// <summary>
        /// Each line of a detector file is a key and its numbers, read with the invariant culture.
        /// </summary>
        internal static ILookup<string, double[]> Read(string path)
        {
            return File.ReadAllLines(path)
                .Select(line => line.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries))
                .Where(words => words.Length > 0)
                .ToLookup(words => words[0], words => words.Skip(1).Select(word => double.Parse(word, CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
