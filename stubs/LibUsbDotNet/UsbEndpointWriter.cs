// Stand-in for LibUsbDotNet's UsbEndpointWriter (the package is not served by NuGet here): hands
// each write to the plugged device as one transfer.
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public class UsbEndpointWriter
    {
        readonly UsbDevice device;

        internal UsbEndpointWriter(UsbDevice device)
        {
            this.device = device;
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            return device.IsOpen ? device.UsbRegistryInfo.HostWrite(buffer, out transferLength) : ErrorCode.DeviceNotFound;
        }
    }
}
