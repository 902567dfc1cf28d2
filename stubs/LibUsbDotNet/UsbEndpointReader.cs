// Stand-in for LibUsbDotNet's UsbEndpointReader (the package is not served by NuGet here): reads
// what the plugged device has sent, at most buffer.Length bytes of one transfer a call.
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public class UsbEndpointReader
    {
        readonly UsbDevice device;

        internal UsbEndpointReader(UsbDevice device)
        {
            this.device = device;
        }

        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            return device.IsOpen ? device.UsbRegistryInfo.HostRead(buffer, out transferLength) : ErrorCode.DeviceNotFound;
        }
    }
}
