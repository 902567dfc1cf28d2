using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Mars.Common.Logging;

namespace Mars.quariVia.Ps.Camera.Sys.LibUsbPtp
{
    /// <summary>
    /// The camera's bulk endpoints: it sends on in 0x81 (Ep01) and takes on out 0x02 (Ep02).
    /// </summary>
    public class UsbDeviceAdapter
    {
        const int usbTimeout = 5000;

        UsbEndpointReader reader;
        UsbEndpointWriter writer;

        public UsbDeviceAdapter(UsbDevice device)
        {
            reader = device.OpenEndpointReader(ReadEndpointID.Ep01);
            writer = device.OpenEndpointWriter(WriteEndpointID.Ep02);
        }

        public bool Write(byte[] data)
        {
            int transferred;
            ErrorCode ec = writer.Write(data, usbTimeout, out transferred);
            if (ec != ErrorCode.None || transferred != data.Length)
            {
                Log.Error(string.Format("Usb write failed: {0}", ec));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the number of bytes read into buffer, or -1 when the read fails.
        /// </summary>
        public int Read(byte[] buffer)
        {
            int transferred;
            ErrorCode ec = reader.Read(buffer, usbTimeout, out transferred);
            if (ec != ErrorCode.None)
            {
                Log.Error(string.Format("Usb read failed: {0}", ec));
                return -1;
            }
            return transferred;
        }
    }
}
