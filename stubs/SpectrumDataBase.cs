// Stand-in for the spectrum type of the detector's library Pm1406Library, not this program's code.
using System.Linq;

namespace Pm1406Library
{
    public class SpectrumDataBase
    {
        /// <summary>
        /// Counts in each channel.
        /// </summary>
        public uint[] Data { get; set; }

        /// <summary>
        /// Seconds of accumulation.
        /// </summary>
        public uint Time { get; set; }

        public double Temperature { get; set; }

        public SpectrumDataBase Copy()
        {
            return new SpectrumDataBase
                   {
                       Data = (uint[]) Data.Clone(),
                       Time = Time,
                       Temperature = Temperature
                   };
        }

        /// <summary>
        /// What was added since the previous spectrum; null gives a copy.
        /// </summary>
        public SpectrumDataBase Subtract(SpectrumDataBase previous)
        {
            var difference = Copy();
            if (previous != null)
            {
                for (int i = 0; i < Data.Length; i++)
                {
                    difference.Data[i] -= previous.Data[i];
                }
                difference.Time -= previous.Time;
            }
            return difference;
        }

        /// <summary>
        /// The counts of channel i move to channel i * nScale1 / nScale2; those past the end are dropped.
        /// </summary>
        public void Scale(uint nScale1, uint nScale2)
        {
            var scaled = new uint[Data.Length];
            for (long i = 0; i < Data.Length; i++)
            {
                long channel = i * nScale1 / nScale2;
                if (channel < scaled.Length)
                {
                    scaled[channel] += Data[i];
                }
            }
            Data = scaled;
        }

        /// <summary>
        /// The counts from the lowest to the highest channel of the range, both included.
        /// </summary>
        public uint CountsInRange(uint[] range)
        {
            uint counts = 0;
            for (uint i = range.Min(); i <= range.Max(); i++)
            {
                counts += Data[i];
            }
            return counts;
        }
    }
}
