using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using VideoBas;
using Xunit;

namespace RealtimeVideoProjector.Tests
{
    public class RecordBaseTests
    {
        [Fact]
        public void RecordsFramesAndAudioIntoRtv()
        {
            string dir = TestFiles.NewFolder();
            string rtv = Path.Combine(dir, "show.rtv");
            string wav = TestFiles.Wave(dir);
            var answer = new Thread(() =>
            {
                Process.Start("xdotool", "search --sync --onlyvisible --name Save windowfocus --sync type --delay 20 \"" + rtv + "\"").WaitForExit();
                Process.Start("xdotool", "key --delay 200 Return").WaitForExit();
            });
            answer.Start();
            int width = 32, height = 24, expectedLengthMS = 1000;
            RecordBase.InitializeShowCapture(width, height, expectedLengthMS);
            answer.Join();
            RecordBase.RecordStart();
            int[] pixels = Enumerable.Repeat(unchecked((int)0xFF3366CC), width * height).ToArray();
            for (int frame = 0; frame < 10; frame++)
            {
                IntPtr buffer = RecordBase.RecordGetBuffer();
                Marshal.Copy(pixels, 0, buffer, pixels.Length);
                while (!RecordBase.RecordCheckTime()) Thread.Sleep(1);
                RecordBase.RecordAddFrame(buffer);
            }
            Thread.Sleep(500);
            RecordBase.RecordStop();
            RecordBase.RecordAddAudio(wav);
            RecordBase.RecordClose();

            byte[] file = File.ReadAllBytes(rtv);
            float framerate = BitConverter.ToSingle(file, 0);
            int slots = BitConverter.ToInt32(file, 4);
            Assert.InRange(framerate, 10f, 50f);
            Assert.Equal(expectedLengthMS / 40 + 100, slots);
            ulong[] offsets = Enumerable.Range(0, slots).Select(i => BitConverter.ToUInt64(file, 8 + 8 * i)).TakeWhile(o => o != 0).ToArray();
            Assert.Equal(10, offsets.Length);
            for (int i = 0; i < offsets.Length; i++)
            {
                Assert.Equal(0xFF, file[offsets[i]]);
                Assert.Equal(0xD8, file[offsets[i] + 1]);
                if (i > 0) Assert.True(offsets[i] > offsets[i - 1]);
            }
            ulong audio = BitConverter.ToUInt64(file, 8 + 8 * slots);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(file, (int)audio, 4));
        }
    }
}
