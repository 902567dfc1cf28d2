// Stand-in for LibUsbDotNet's UsbDevice (the package is not served by NuGet here). AllDevices
// lists the devices plugged into the stand-in bus, which holds one stand-in camera from the start.
using System.Collections.Generic;
using LibUsbDotNet.Main;
using LibUsbDotNet.StandIn;

namespace LibUsbDotNet
{
    public class UsbDevice
    {
        internal static readonly List<UsbRegistry> plugged = new List<UsbRegistry>();

        static UsbDevice()
        {
            new PSmCamera().Plug();
        }

        public static List<UsbRegistry> AllDevices
        {
            get { return new List<UsbRegistry>(plugged); }
        }

        bool closed;

        public UsbRegistry UsbRegistryInfo { get; private set; }

        internal UsbDevice(UsbRegistry registry)
        {
            UsbRegistryInfo = registry;
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            return new UsbEndpointReader(this);
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(this);
        }

        public bool Close()
        {
            closed = true;
            return true;
        }

        internal bool IsOpen
        {
            get { return !closed; }
        }
    }
}
