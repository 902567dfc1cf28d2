/*
 * Paints the scene in two colors split down the middle, converts one raw live frame and checks
 * that the 320 by 240 preview shows each color on its own side.
 */
using System;
using System.Drawing;
using Xunit;

namespace Mars.quariVia.Ps.Camera.Tests
{
    public class LivePreviewTests : CameraTest
    {
        [Fact]
        public void LivePreviewShowsTheScene()
        {
            Cam.LiveBufferWidth = 736; // rows padded beyond the 720-pixel image
            Color left = Color.FromArgb(200, 40, 40), right = Color.FromArgb(30, 90, 220);
            using (var g = Graphics.FromImage(Cam.Scene))
            {
                g.Clear(left);
                g.FillRectangle(new SolidBrush(right), Cam.Scene.Width / 2, 0, Cam.Scene.Width / 2, Cam.Scene.Height);
            }
            var camera = OpenCamera();

            var preview = camera.convertRawLivePreview(camera.getRawLivePreview(), 1);

            Assert.Equal(new Size(320, 240), preview.Size);
            // x = 60 and x = 260 lie well inside each half of the 320-wide preview, away from the
            // split at 160.
            AssertNear(left, preview.GetPixel(60, 120));
            AssertNear(right, preview.GetPixel(260, 120));
        }

        static void AssertNear(Color expected, Color actual)
        {
            // Each channel may differ by up to 6, so the conversion need not reproduce the colors
            // exactly.
            Assert.True(Math.Abs(expected.R - actual.R) <= 6 && Math.Abs(expected.G - actual.G) <= 6
                && Math.Abs(expected.B - actual.B) <= 6, string.Format("{0} is not near {1}", actual, expected));
        }
    }
}
