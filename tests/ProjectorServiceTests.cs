/*
 * Drives the projector service through an upload: settings are installed and loaded, a video
 * folder is set, then a package is created, fed two byte chunks and finished. The file on disk
 * must then hold both chunks in the order they were attached.
 */
extern alias projector;

using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using Service = projector::RealtimeVideoProjector.RealtimeVideoProjectorService;
using Settings = projector::RealtimeVideoProjector.Settings;

namespace RealtimeVideoProjector.Tests
{
    public class ProjectorServiceTests
    {
        [Fact]
        public void VideoGoesUpInThreeStepsIntoTheVideoPath()
        {
            // Windows always has this key; a new Mono registry may not.
            Registry.CurrentUser.CreateSubKey("SOFTWARE").Close();
            Settings.Install();
            Assert.True(Settings.Init());
            var service = new Service();
            string dir = TestFiles.NewFolder();
            service.SetVideoPath(dir);

            // Each step must return 0, and the same name ties create, attach and finish to one
            // file.
            Assert.Equal(0, service.CreateVideoPackage("clip.rtv"));
            Assert.Equal(0, service.AttachDataPackage("clip.rtv", new byte[] { 1, 2, 3 }));
            Assert.Equal(0, service.AttachDataPackage("clip.rtv", new byte[] { 4, 5 }));
            Assert.Equal(0, service.FinishVideoPackage("clip.rtv"));

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(Path.Combine(dir, "clip.rtv")));
            // CheckFile, given a time one minute ahead, is true only for the name that was
            // uploaded.
            Assert.True(service.CheckFile("clip.rtv", DateTime.Now.AddMinutes(1)));
            Assert.False(service.CheckFile("other.rtv", DateTime.Now.AddMinutes(1)));
        }
    }
}
