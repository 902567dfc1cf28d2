/*
 * Runs one camera through a whole session from the command line. It takes the first USB device
 * with the Canon vendor id and builds the camera object for the named CameraType with that type's
 * parameter set. On that one object it then opens a session, calls waitForRec, reads versions and
 * parameters, sets the zoom, shoots into the folder, saves a live preview there as PNG, prints the
 * camera log, clears the camera's files and closes. Progress goes to standard output; the two
 * setup failures go to standard error.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using LibUsbDotNet;
using Mars.quariVia.Ps.Camera.Sys;

namespace Mars.quariVia.Ps.Camera.Example
{
    /// <summary>
    /// What a photo-booth program does with the library: Example.exe CameraType zoom folder
    /// </summary>
    static class Program
    {
        const int CanonVendorId = 0x04A9;

        static int Main(string[] args)
        {
            // Any argument count other than three prints the usage line and exits with 1 before
            // the USB bus is touched.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example.exe <CameraType> <zoom> <folder>");
                return 1;
            }
            // Enum.Parse here is case-sensitive and throws for a name outside CameraType, so a bad
            // type ends in an exception, not exit code 1.
            var type = (CameraType)Enum.Parse(typeof(CameraType), args[0]);
            // Only the vendor id is matched, so with several such devices plugged in, the first
            // one listed is used whatever its model, and the CameraType argument is never checked
            // against it.
            var registry = UsbDevice.AllDevices.FirstOrDefault((reg) => reg.Vid == CanonVendorId);
            UsbDevice device;
            if (registry == null || !registry.Open(out device))
            {
                Console.Error.WriteLine("No camera on the USB bus");
                return 1;
            }
            Console.WriteLine("Camera: {0}", registry.SymbolicName);

            var camera = CamBase.MakeCamera(new CameraInfo { Device = device, CameraType = type }, CamBase.InitParams(type));
            camera.OpenSession();
            camera.waitForRec();
            Console.WriteLine("Record mode");
            camera.loadCameraVersionsInfo();
            Console.WriteLine("PSm version: {0}, firmware: {1}", camera.CamPSmVersion, camera.CamFirmwareVersion);
            camera.loadParams();
            Console.WriteLine("Zoom: {0}, battery: {1}, flash power: {2}", camera.Parameters.Zoom_Camera,
                camera.Parameters.BatteryLevel_Camera, camera.Parameters.FlashPower_Camera);

            // int.Parse throws on a non-numeric zoom. The value goes into Parameters before
            // setParam is called with Zoom_id, so keep the two lines in this order.
            camera.Parameters.Zoom_Camera = int.Parse(args[1]);
            camera.setParam(ParametersData.ParametersId.Zoom_id);
            Console.WriteLine("Zoom set: {0}", camera.getZoom());

            // CreateDirectory does nothing when the folder already exists, so the same folder can
            // be given again.
            Directory.CreateDirectory(args[2]);
            CamBase.runContFunc(camera.shootAllActions(args[2], (path) => Console.WriteLine("Picture: {0}", path)));
            var preview = Path.Combine(args[2], "preview.png");
            camera.convertRawLivePreview(camera.getRawLivePreview(), 1).Save(preview, ImageFormat.Png);
            Console.WriteLine("Live preview: {0}", preview);
            Console.WriteLine("Camera log:{0}{1}", Environment.NewLine, camera.getCamLog());
            camera.clearFiles();
            Console.WriteLine("Files cleared");
            camera.closeSession();
            camera.closeDevice();
            Console.WriteLine("Closed");
            return 0;
        }
    }
}
