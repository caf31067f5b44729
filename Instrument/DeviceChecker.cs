/*
 * Polls the connection every 5 seconds: each successful CheckConnected is reported as found, and
 * the first failure is reported as not found and ends the polling.
 */
using ExchangeLibrary;
using Pm1406Library;

namespace Instrument
{
    public class DeviceChecker: ADeviceFinder
    {
        public DeviceChecker(FinderEventHandler found, ExchangeChannel exchange, Pm1406Lib hardware)
            : base(found, exchange, hardware)
        {}

        protected override bool IsProcessFinished(out bool bResult)
        {
            try
            {
                Hardware.CheckConnected();
                bResult = true;
            }
            catch
            {
                bResult = false;
            }
            return !bResult;
        }
    }
}
