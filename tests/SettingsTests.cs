/*
 * Checks that settings written by setParam land in the camera's numbered properties and come back
 * through loadParams, and that zoom, buttons and voltage reach Parameters through setZoom and
 * updateParams.
 */
using System.Linq;
using Xunit;
using Id = Mars.quariVia.Ps.Camera.ParametersData.ParametersId;
using Level = Mars.quariVia.Ps.Camera.ParametersData.BatteryLevel;

namespace Mars.quariVia.Ps.Camera.Tests
{
    public class SettingsTests : CameraTest
    {
        [Fact]
        public void SettingsGoToTheCameraAndBack()
        {
            var camera = OpenCamera();
            var p = camera.Parameters;
            p.FlashMode_Camera = 1;
            p.FocusingZone_Camera = 2;
            p.ImageQuality_Camera = 3;
            p.ISOSpeed_Camera = 4;
            p.MeteringType_Camera = 5;
            p.Resolution_Camera = 6;
            p.WhiteBalance_Camera = 7;
            p.RedEyeCorr_Camera = 8;
            p.RedEyeLamp_Camera = 9;
            foreach (var id in new[] { Id.FlashMode_id, Id.FocusingZone_id, Id.ImageQuality_id, Id.ISOSpeed_id,
                Id.MeteringType_id, Id.Resolution_id, Id.WhiteBalance_id, Id.RedEyeComp_id, Id.RedEyeLamp_id })
            {
                camera.setParam(id);
            }
            // Listed in the same order as the ids above, so the check below pairs property 143
            // with FlashMode's 1 and so on, up to 215 with RedEyeLamp's 9.
            var props = new uint[] { 143, 6, 57, 149, 155, 220, 270, 218, 215 };
            Assert.Equal(Enumerable.Range(1, 9), props.Select((prop) => Cam.Properties[prop]));

            foreach (var prop in props)
            {
                // Raising each property by 10 on the camera makes the expected read-back 11 to 19,
                // so loadParams must read from the camera.
                Cam.Properties[prop] += 10;
            }
            Cam.Zoom = 3;
            camera.loadParams();
            Assert.Equal(Enumerable.Range(11, 9), new[] { p.FlashMode_Camera, p.FocusingZone_Camera, p.ImageQuality_Camera,
                p.ISOSpeed_Camera, p.MeteringType_Camera, p.Resolution_Camera, p.WhiteBalance_Camera,
                p.RedEyeCorr_Camera, p.RedEyeLamp_Camera });
            Assert.Equal(3, p.Zoom_Camera);
            Assert.Equal(Level.Middle, p.BatteryLevel_Camera);
        }

        [Fact]
        public void FlashPowerUsesAdjustModeAndManualOutput()
        {
            var camera = OpenCamera();
            for (int power = 0; power <= 3; power++)
            {
                camera.Parameters.FlashPower_Camera = power;
                camera.setParam(Id.FlashPower_id);
                // Power 0 must leave property 121 at 0, and any power from 1 to 3 must set it to
                // 1.
                Assert.Equal(power == 0 ? 0 : 1, Cam.Properties[121]);
                // Clearing the local value to -1 first means the assert below passes only if
                // loadParams reads the power back from the camera.
                camera.Parameters.FlashPower_Camera = -1;
                camera.loadParams();
                Assert.Equal(power, camera.Parameters.FlashPower_Camera);
            }
            // The test expects loadParams to reject the value 3 in property 141 rather than pass
            // it on.
            Cam.Properties[141] = 3;
            Assert.Throws<CamBase.CamException>(() => camera.loadParams());
        }

        [Fact]
        public void ZoomMovesAndReadsBack()
        {
            var camera = OpenCamera();
            camera.Parameters.Zoom_Camera = 5;
            camera.setParam(Id.Zoom_id);
            Assert.Equal(5, Cam.Zoom);
            // setZoom's result is passed to runContFunc, and only after that must getZoom read 7.
            CamBase.runContFunc(camera.setZoom(7));
            Assert.Equal(7, camera.getZoom());
        }

        [Fact]
        public void UpdateParamsReportsAFullShutterPressOnce()
        {
            var camera = OpenCamera();
            Cam.Zoom = 4;
            Cam.PressedButtons = 0x20 | 0x01;
            camera.updateParams();
            Assert.Equal(4, camera.Parameters.Zoom_Camera);
            Assert.True(camera.IsShootPressed());
            // A press is reported once: the second query returns false with no new updateParams in
            // between.
            Assert.False(camera.IsShootPressed());

            Cam.PressedButtons = 0x10;
            camera.updateParams();
            Assert.False(camera.IsShootPressed());
        }

        [Fact]
        public void BatteryLevelFollowsTheVoltage()
        {
            var camera = OpenCamera();
            Cam.VoltageNow = 4200;
            camera.updateParams();
            Assert.Equal(Level.DC, camera.Parameters.BatteryLevel_Camera);

            // Empty 3300 and full 4100 put the low threshold at 3460 and the levels 200 apart.
            Cam.VoltageNow = 3900;
            camera.updateParams();
            Assert.Equal(Level.Middle, camera.Parameters.BatteryLevel_Camera);
            Cam.VoltageNow = 3500;
            camera.updateParams();
            Assert.Equal(Level.Middle, camera.Parameters.BatteryLevel_Camera);

            Cam.VoltageNow = 3400;
            // 3400 is 60 under the 3460 threshold, so updateParams must throw
            // LowBatteryLevelException.
            Assert.Throws<CamBase.LowBatteryLevelException>(() => camera.updateParams());

            Cam.RefuseVBat = true;
            camera.updateParams();
            Cam.RefuseVBat = false;
            camera.updateParams();
            // The voltage is still 3400, yet after a refused read the next update must report
            // Unknown instead of throwing.
            Assert.Equal(Level.Unknown, camera.Parameters.BatteryLevel_Camera);
        }

        [Fact]
        public void CameraCommandsReachTheCamera()
        {
            var camera = OpenCamera();
            camera.updateAeAf();
            camera.debugEnableKeyboard();
            // Skip(1) passes over the first entry and Substring(9) drops each line's first nine
            // characters, so the two calls must add exactly these three entries in order.
            Assert.Equal(new[] { "0x9999 207", "0x9999 208", "0x9999 209" },
                Cam.Log.Skip(1).Select((line) => line.Substring(9)));
        }
    }
}
