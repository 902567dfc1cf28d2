/*
 * Checks shooting, picture clean-up and log reading against the files and log the camera holds.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace Mars.quariVia.Ps.Camera.Tests
{
    public class StorageTests : CameraTest
    {
        [Fact]
        public void ShootSavesTheNewPictureAndRemovesItFromTheCamera()
        {
            // This file is present before the shot and must be the only one left after it, so the
            // shot's own picture is the one removed.
            Cam.AddFile("IMG_0012.JPG", new byte[] { 1, 2, 3 });
            var camera = OpenCamera();
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string saved = null;

            CamBase.runContFunc(camera.shootAllActions(dir, (path) => saved = path));

            Assert.Equal(dir, Path.GetDirectoryName(saved));
            Guid.Parse(Path.GetFileName(saved));
            using (var jpeg = new MemoryStream())
            {
                Cam.Scene.Save(jpeg, ImageFormat.Jpeg);
                // The saved bytes must equal the scene encoded as JPEG by System.Drawing.
                Assert.Equal(jpeg.ToArray(), File.ReadAllBytes(saved));
            }
            Assert.Equal(new[] { "IMG_0012.JPG" }, Cam.Files.Values.Select((f) => f.Name));
        }

        [Fact]
        public void FailedWriteLeavesThePictureOnTheCamera()
        {
            var camera = OpenCamera();
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            // The folder is never created, so writing the picture fails, and the picture the shot
            // made, IMG_0011.JPG, must stay on the camera.
            Assert.ThrowsAny<IOException>(() => CamBase.runContFunc(camera.shootAllActions(missing, (path) => { })));
            Assert.Equal(new[] { "IMG_0011.JPG" }, Cam.Files.Values.Select((f) => f.Name));
        }

        [Fact]
        public void ClearFilesKeepsTheFirstTenImages()
        {
            foreach (var name in new[] { "IMG_0001.JPG", "img_0010.jpg", "IMG_0011.JPG", "img_0105.Jpg", "NOTES.TXT" })
            {
                Cam.AddFile(name, new byte[1]);
            }
            OpenCamera().clearFiles();
            // Names match case-insensitively: IMG_0011 and img_0105 are removed, while numbers up
            // to 10 and the non-image NOTES.TXT stay.
            Assert.Equal(new[] { "IMG_0001.JPG", "img_0010.jpg", "NOTES.TXT" }, Cam.Files.Values.Select((f) => f.Name));
        }

        [Fact]
        public void CamLogIsTheCamerasLog()
        {
            var log = OpenCamera().getCamLog();
            // Splitting on '\n' must give exactly the camera log's first two entries.
            Assert.Equal(Cam.Log.Take(2), log.Split('\n'));
        }
    }
}
