/*
 * Checks that the driver's session and connection state follow the camera, and that the version,
 * property and error information the driver reads is what the camera reports.
 */
using System.Linq;
using Xunit;

namespace Mars.quariVia.Ps.Camera.Tests
{
    public class SessionTests : CameraTest
    {
        [Fact]
        public void SessionAndConnectionFollowTheCamera()
        {
            var camera = OpenCamera();
            Assert.True(camera.isAlive());
            camera.getZoom();
            camera.closeSession();
            // Once the session is closed, camera calls must fail with CamException, and they must
            // still fail after unplugging, while closeDevice must still go through.
            Assert.Throws<CamBase.CamException>(() => camera.getZoom());

            Cam.Unplug();
            Assert.False(camera.isAlive());
            Assert.Throws<CamBase.CamException>(() => camera.getZoom());
            camera.closeDevice();
        }

        [Fact]
        public void CameraInfoComesFromTheCamera()
        {
            Cam.PSmVersion = "PSm 2.5";
            Cam.FirmwareVersion = "1.01C";
            Cam.BatteryPercent = 63;
            var camera = OpenCamera();

            camera.waitForRec();
            // The count covers every such line logged since the camera was plugged, including any
            // sent while opening.
            Assert.Equal(3, Cam.Log.Count((line) => line.EndsWith("0x9999 202")));
            camera.loadCameraVersionsInfo();
            Assert.Equal("PSm 2.5", camera.CamPSmVersion);
            Assert.Equal("1.01C", camera.CamFirmwareVersion);
            Assert.Equal(63, camera.readPTPPropety(0x5001));
            var e = Assert.Throws<CamBase.CamException>(() => camera.readPTPPropety(0x5002));
            Assert.Contains("code - 8202", e.Message);
        }
    }
}
