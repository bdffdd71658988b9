/*
 * Tests the stage that fans calls out to projectors, with RecordingProjector logging each
 * channel's calls and arguments. xUnit builds a new instance per test, so each test starts with a
 * fresh stage holding one projector named local. The tests cover commands versus queries, int
 * handles mapped to Guids, track masks, drag and drop, laser points read through native function
 * pointers, thumbnail strips and exit.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using VideoBas;
using Xunit;

namespace RealtimeVideoProjector.Tests
{
    public class VirtualVideoProjectorTests
    {
        private readonly RecordingProjector projector = new RecordingProjector();
        private readonly VirtualVideoProjector stage = new VirtualVideoProjector(1);

        public VirtualVideoProjectorTests()
        {
            stage.AddProjector("local", projector.Adapter());
        }

        [Fact]
        public void CommandsReachEveryProjectorAndQueriesOnlyTheFirst()
        {
            var second = new RecordingProjector();
            stage.AddProjector("second", second.Adapter());
            projector.Answers["StageGetViewState"] = args => true;
            second.Answers["StageGetViewState"] = args => false;
            stage.StageReloadConfig();
            stage.StageShow();

            // The query's answer comes from the first projector, and the second is never asked.
            Assert.True(stage.StageGetViewState());
            Assert.Equal(new[] { "StageReloadConfig", "StageShow", "StageGetViewState" }, projector.Calls.Select(c => c.Key));
            Assert.Equal(new[] { "StageReloadConfig", "StageShow" }, second.Calls.Select(c => c.Key));
        }

        [Fact]
        public void ClipHandleReachesTheProjectorAsOneGuid()
        {
            projector.Answers["StagePlayVideo"] = args => true;
            int handle = stage.StageLoadVideo(2, "clip.rtv");
            Assert.True(stage.StagePlayVideo(2, handle, 500));
            stage.StageSetVideoPos(2, handle, 1000);
            stage.StageUnloadVideo(2, handle);

            Assert.Equal(new[] { "StageLoadVideo", "StagePlayVideo", "StageSetVideoPos", "StageUnloadVideo" }, projector.Calls.Select(c => c.Key));
            // The stage hands the projector a Guid as the load's third argument, and every later
            // call must pass the track and that same Guid first.
            Guid id = (Guid)projector.Calls[0].Value[2];
            Assert.All(projector.Calls.Skip(1), c => Assert.Equal(new object[] { 2, id }, c.Value.Take(2)));
            // The unloaded handle is forgotten: no projector is called for it.
            Assert.False(stage.StagePlayVideo(2, handle, 0));
            Assert.Equal(4, projector.Calls.Count);
        }

        [Fact]
        public void EffectsPassTheTracksMaskOn()
        {
            // Each track's mask is one bit: track 0 gives 1, track 31 gives 0x80000000, tracks 0
            // and 3 give 1 | 8 = 9, and track 5 gives 32.
            Assert.Equal(1u, stage.GetDynamicMask(0));
            Assert.Equal(0x80000000u, stage.GetDynamicMask(31));
            stage.StageVideoAlpha(stage.GetDynamicMask(0) | stage.GetDynamicMask(3), 0.5);
            stage.StageVideoX(stage.GetDynamicMask(5), 0.25);

            Assert.Equal(new object[] { 9u, 0.5 }, projector.Calls[0].Value);
            Assert.Equal("StageVideoX", projector.Calls[1].Key);
            Assert.Equal(new object[] { 32u, 0.25 }, projector.Calls[1].Value);
        }

        [Fact]
        public void DragDropMovesTheClipToTheNewTrack()
        {
            int handle = stage.StageLoadVideo(1, "clip.rtv");
            Assert.True(stage.StageCheckTrack(1));
            Assert.False(stage.StageCheckTrack(4));
            Assert.True(stage.StageVideoCheckDragDrop(1, 4));

            Assert.Equal(handle, stage.StageVideoDragDrop(1, handle, 4));
            // The projector gets the old track, the clip's Guid and the new track, and the handle
            // stays the same.
            Assert.Equal(new object[] { 1, projector.Calls[0].Value[2], 4 }, projector.Calls[1].Value);
            Assert.False(stage.StageCheckTrack(1));
            Assert.True(stage.StageCheckTrack(4));
            Assert.False(stage.StageVideoCheckDragDrop(1, 4));
            // A handle the stage does not know gives -1.
            Assert.Equal(-1, stage.StageVideoDragDrop(4, handle + 1, 1));
        }

        [Fact]
        public void LaserKeyPointsAreReadThroughTheNativeFunctions()
        {
            // Delegates turned into function pointers serve as the native count and vector
            // functions. The count reports 2 points only when given 7, and the vector writes
            // values that differ by index.
            VirtualVideoProjector.PreviewBufferCount count = (sc, p) => { Marshal.WriteInt16(p, (short)(sc == 7 ? 2 : 0)); return 0; };
            VirtualVideoProjector.PreviewBufferVector vector = (sc, i, x, y, blank, r, g, b) =>
            {
                Marshal.WriteInt32(x, -100 * (i + 1));
                Marshal.WriteInt32(y, 200 * (i + 1));
                Marshal.WriteByte(blank, (byte)(i == 1 ? 0x40 : 0));
                Marshal.WriteByte(r, 1);
                Marshal.WriteByte(g, 2);
                Marshal.WriteByte(b, (byte)(3 + i));
                return 0;
            };
            stage.UpdateLaserKey(0, 7, Marshal.GetFunctionPointerForDelegate(count), Marshal.GetFunctionPointerForDelegate(vector));
            // Keeps the delegates alive until the native calls are done, because a function
            // pointer alone does not stop the collector from freeing them.
            GC.KeepAlive(count);
            GC.KeepAlive(vector);

            Assert.Equal("StageSetKeyingBuffer", projector.Calls.Single().Key);
            var points = (LaserPoint[])projector.Calls[0].Value[0];
            // Point 0 is x -100, y 200, blank 0, colour 1 2 3; point 1 is x -200, y 400, blank
            // 0x40 = 64, blue 3 + 1 = 4.
            Assert.Equal(new[] { "-100 200 0 1 2 3", "-200 400 64 1 2 4" }, points.Select(p => p.x + " " + p.y + " " + p.bl + " " + p.r + " " + p.g + " " + p.b));
        }

        private static byte[] Thumbnail(Color color, int width, int height)
        {
            using (var bmp = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(ms, ImageFormat.Bmp);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Paints the handle's strip onto a 40 by 20 black bitmap through a device context and
        /// reports whether PaintStrip drew anything.
        /// </summary>
        private Bitmap Paint(int handle, bool active, out bool painted)
        {
            var target = new Bitmap(40, 20);
            using (Graphics g = Graphics.FromImage(target))
            {
                g.Clear(Color.Black);
                IntPtr hdc = g.GetHdc();
                painted = stage.PaintStrip(0, handle, hdc, 5, 2, 25, 10, active);
                // The HDC must be released before the bitmap is read or disposed.
                g.ReleaseHdc(hdc);
            }
            return target;
        }

        [Fact]
        public void StripIsPaintedFromThumbnailsAndFetchedAgainAfterUpdate()
        {
            Color color = Color.Red;
            // The answer takes its height from the fourth argument and reads the color variable
            // when called, so changing color changes later thumbnails.
            projector.Answers["GetThumpnail"] = args => Thumbnail(color, 10, (int)args[3]);
            int handle = stage.StageLoadVideo(0, "clip.rtv");
            bool painted;
            using (Bitmap target = Paint(handle, true, out painted))
            {
                Assert.True(painted);
                Assert.Equal(Color.Red.ToArgb(), target.GetPixel(17, 6).ToArgb());
                // When active, the strip shows yellow at its top-left corner; pixel 31 stays
                // black, outside what was painted.
                Assert.Equal(Color.Yellow.ToArgb(), target.GetPixel(5, 2).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), target.GetPixel(31, 6).ToArgb());
            }
            var positions = projector.Calls.Where(c => c.Key == "GetThumpnail").Select(c => (double)c.Value[2]).ToArray();
            // Three thumbnails are fetched, at positions 0, 0.4 and 0.8.
            Assert.Equal(new[] { 0, 0.4, 0.8 }, positions);

            color = Color.Blue;
            // UpdateStrip makes the stage fetch thumbnails again, so the inactive strip's corner
            // is now blue.
            stage.UpdateStrip(0, handle);
            using (Bitmap target = Paint(handle, false, out painted))
            {
                Assert.Equal(Color.Blue.ToArgb(), target.GetPixel(5, 2).ToArgb());
            }

            // One byte is not a readable image, so nothing is painted after the update, and an
            // unknown handle paints nothing either.
            projector.Answers["GetThumpnail"] = args => new byte[1];
            stage.UpdateStrip(0, handle);
            Paint(handle, false, out painted).Dispose();
            Assert.False(painted);
            Paint(handle + 1, false, out painted).Dispose();
            Assert.False(painted);
        }

        [Fact]
        public void ExitAbortsTheChannelAndCallsNoProjector()
        {
            int handle = stage.StageLoadVideo(0, "clip.rtv");
            stage.StageExit();

            // Exit aborts the channel, logs no call beyond the load and leaves track 0 empty.
            Assert.True(projector.Aborted);
            Assert.Single(projector.Calls);
            Assert.False(stage.StageCheckTrack(0));
        }
    }
}
