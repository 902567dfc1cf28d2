/*
 * Pairs an opened USB device with its CameraType; ID reads the device's symbolic name, so it needs
 * Device set first.
 */
using LibUsbDotNet;

namespace Mars.quariVia.Ps.Camera.Sys
{
    public class CameraInfo
    {
        public UsbDevice Device { get; set; }
        public CameraType CameraType { get; set; }

        public string ID
        {
            get { return Device.UsbRegistryInfo.SymbolicName; }
        }
    }
}
