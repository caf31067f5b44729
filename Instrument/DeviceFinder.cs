/*
 * Makes one search per start and always finishes: found when FindConnected, given a list of one
 * serial number, returns nonzero.
 */
using ExchangeLibrary;
using Pm1406Library;

namespace Instrument
{
    public class DeviceFinder : ADeviceFinder
    {
        public DeviceFinder(FinderEventHandler found, ExchangeChannel exchange, Pm1406Lib hardware)
            : base(found, exchange, hardware)
        {}

        protected override bool IsProcessFinished(out bool bResult)
        {
            uint[] serials = new uint[] { 0x8796 };
            bResult = (Exchange.FindConnected(serials) != 0);
            return true;
        }
    }
}
