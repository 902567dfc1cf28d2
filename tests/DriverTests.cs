/*
 * Checks that CamBase picks a driver class and default parameters from the camera type, and
 * refuses a type outside the defined values.
 */
using System;
using Xunit;

namespace Mars.quariVia.Ps.Camera.Tests
{
    public class DriverTests : CameraTest
    {
        [Fact]
        public void EveryCameraTypeMakesItsOwnDriverWithDefaultParameters()
        {
            foreach (CameraType type in Enum.GetValues(typeof(CameraType)))
            {
                var pd = CamBase.InitParams(type);
                Assert.Equal(ParametersData.BatteryLevel.Unknown, pd.BatteryLevel_Camera);
                // The driver's class name must match the enum member's name exactly.
                Assert.Equal(type.ToString(), CamBase.MakeCamera(Info(type), pd).GetType().Name);
            }
        }

        [Fact]
        public void UnknownCameraTypeThrows()
        {
            // The count of defined values, cast to CameraType, is the value this test treats as
            // undefined.
            var unknown = (CameraType)Enum.GetValues(typeof(CameraType)).Length;
            Assert.Throws<CamBase.CamException>(() => CamBase.InitParams(unknown));
            Assert.Throws<CamBase.CamException>(() => CamBase.MakeCamera(Info(unknown), new ParametersData()));
        }
    }
}
