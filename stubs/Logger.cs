// Stand-in for the detector maker's library DataLogger, not this program's code.
using System;

namespace DataLogger
{
    public static class Logger
    {
        public static bool MakeLog { get; set; }

        /// <summary>
        /// Writes the line with a time stamp to standard error while MakeLog is true.
        /// </summary>
        public static void Store(string line)
        {
            if (MakeLog)
            {
                Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line);
            }
        }
    }
}
