/*
 * Builds and plugs a new PSmCamera with each test instance, which xUnit creates per test; Info
 * opens that camera's USB device into a CameraInfo, and OpenCamera makes a driver over it and
 * opens its session before returning.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.StandIn;
using Mars.quariVia.Ps.Camera.Sys;

namespace Mars.quariVia.Ps.Camera.Tests
{
    /// <summary>
    /// Plugs a fresh stand-in camera in for each test and unplugs it after.
    /// </summary>
    public abstract class CameraTest : IDisposable
    {
        protected readonly PSmCamera Cam = new PSmCamera();

        protected CameraTest()
        {
            Cam.Plug();
        }

        protected CameraInfo Info(CameraType type)
        {
            UsbDevice device;
            Cam.Open(out device);
            return new CameraInfo { Device = device, CameraType = type };
        }

        protected CamBase OpenCamera()
        {
            // Every test that uses this helper gets the SX130 type with its InitParams defaults.
            var camera = CamBase.MakeCamera(Info(CameraType.SX130), CamBase.InitParams(CameraType.SX130));
            camera.OpenSession();
            return camera;
        }

        public void Dispose()
        {
            Cam.Unplug();
        }
    }
}
