using System.Linq;
using LibUsbDotNet;

namespace Mars.quariVia.Ps.Camera.Sys
{
    public static class CameraList
    {
        /// <summary>
        /// True while the USB bus lists a device with this symbolic name.
        /// </summary>
        public static bool IsCamConnected(string id)
        {
            return UsbDevice.AllDevices.Any((reg) => reg.SymbolicName == id);
        }
    }
}
