/*
 * Makes one connection attempt and always finishes: opens the first device index whose OpenDevice
 * result is not uint.MaxValue, then, if connected, checks the device, reads its info and records
 * its serial. A throw there reaches the base class's catch and is reported as not found.
 */
using ExchangeLibrary;
using Pm1406Library;

namespace Instrument
{
    public class DeviceConnector : ADeviceFinder
    {
        public DeviceConnector(FinderEventHandler found, ExchangeChannel exchange, Pm1406Lib hardware)
            : base(found, exchange, hardware)
        {}

        protected override bool IsProcessFinished(out bool bResult)
        {
            for (int i = 0; i < Exchange.DeviceList.Count; i++)
            {
                uint res = Exchange.OpenDevice((uint)i);
                if (res != uint.MaxValue)
                    break;
            }
            if (Exchange.IsConnected())
            {
                Hardware.CheckConnected();
                Hardware.GetDeviceInfo();
                Exchange.ConnectedSerial = Hardware.ReadSerialNumber();
                bResult = true;
            }
            else
                bResult = false;
            return true;
        }
    }
}
