/*
 * Exercises the native recorder end to end: a helper opens a capture, writes frames of one pixel
 * value, may append a wave file and reads the resulting .rtv back. The tests then parse its
 * header: a float frame rate at byte 0, a slot count at byte 4, an 8-byte frame offset per slot
 * from byte 8 on, and an audio offset just after that table.
 */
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
        const int width = 32, height = 24;

        /// <summary>
        /// Records the frames into the .rtv, answering the save dialog, and returns the file. Paced
        /// frames wait for RecordCheckTime as the controller does.
        /// </summary>
        private static byte[] Record(string rtv, int frames, int expectedLengthMS, bool paced, string wav)
        {
            // Set once InitializeShowCapture returns, which ends the answering loop.
            var dialogClosed = new ManualResetEventSlim();
            var answer = new Thread(() =>
            {
                // Keys sent before the name box has focus are lost, so the dialog is answered each
                // second until it closes; ctrl+a replaces what an earlier answer typed.
                while (!dialogClosed.Wait(1000))
                {
                    Process.Start("xdotool", "search --onlyvisible --name Save windowfocus --sync key ctrl+a type --delay 20 \"" + rtv + "\"").WaitForExit();
                    Process.Start("xdotool", "key --delay 200 Return").WaitForExit();
                }
            });
            answer.Start();
            RecordBase.InitializeShowCapture(width, height, expectedLengthMS);
            dialogClosed.Set();
            answer.Join();
            RecordBase.RecordStart();
            int[] pixels = Enumerable.Repeat(unchecked((int)0xFF3366CC), width * height).ToArray();
            for (int frame = 0; frame < frames; frame++)
            {
                // Each frame is written into the recorder's own buffer, and that same pointer is
                // passed back to RecordAddFrame.
                IntPtr buffer = RecordBase.RecordGetBuffer();
                Marshal.Copy(pixels, 0, buffer, pixels.Length);
                while (paced && !RecordBase.RecordCheckTime()) Thread.Sleep(1);
                RecordBase.RecordAddFrame(buffer);
            }
            Thread.Sleep(500);
            RecordBase.RecordStop();
            if (wav != null) RecordBase.RecordAddAudio(wav);
            RecordBase.RecordClose();
            return File.ReadAllBytes(rtv);
        }

        /// <summary>
        /// Reads the slot count at byte 4, then the offsets from byte 8 on, stopping at the first
        /// zero so unfilled slots are not counted.
        /// </summary>
        private static ulong[] Offsets(byte[] file)
        {
            return Enumerable.Range(0, BitConverter.ToInt32(file, 4)).Select(i => BitConverter.ToUInt64(file, 8 + 8 * i)).TakeWhile(o => o != 0).ToArray();
        }

        [Fact]
        public void RecordsFramesAndAudioIntoRtv()
        {
            string dir = TestFiles.NewFolder();
            int expectedLengthMS = 1000;
            byte[] file = Record(Path.Combine(dir, "show.rtv"), 10, expectedLengthMS, true, TestFiles.Wave(dir));

            float framerate = BitConverter.ToSingle(file, 0);
            int slots = BitConverter.ToInt32(file, 4);
            Assert.InRange(framerate, 10f, 50f);
            // With 1000 ms expected, the table holds 1000 / 40 + 100 = 125 slots.
            Assert.Equal(expectedLengthMS / 40 + 100, slots);
            ulong[] offsets = Offsets(file);
            Assert.Equal(10, offsets.Length);
            for (int i = 0; i < offsets.Length; i++)
            {
                // Each frame's data must start with these two bytes, and frames must lie in the
                // file in recording order.
                Assert.Equal(0xFF, file[offsets[i]]);
                Assert.Equal(0xD8, file[offsets[i] + 1]);
                if (i > 0) Assert.True(offsets[i] > offsets[i - 1]);
            }
            // The 8 bytes just after the slot table hold the audio offset, and the wave's RIFF
            // header must start there.
            ulong audio = BitConverter.ToUInt64(file, 8 + 8 * slots);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(file, (int)audio, 4));
        }

        [Fact]
        public void ASecondRecordingStartsAfreshAfterOneThatOverranItsSlots()
        {
            string dir = TestFiles.NewFolder();
            object died = null;
            // Catches an exception thrown on any thread, so a failure off the test's own thread
            // still fails the test.
            UnhandledExceptionEventHandler recordingThreadDied = (sender, e) => died = e.ExceptionObject;
            AppDomain.CurrentDomain.UnhandledException += recordingThreadDied;
            // An expected length of 0 ms leaves the 100 spare slots; the ten frames past them are
            // not written.
            byte[] first = Record(Path.Combine(dir, "long.rtv"), 110, 0, false, TestFiles.Wave(dir));
            AppDomain.CurrentDomain.UnhandledException -= recordingThreadDied;
            Assert.Null(died);
            Assert.Equal(100, Offsets(first).Length);

            byte[] second = Record(Path.Combine(dir, "short.rtv"), 10, 0, false, null);
            ulong[] offsets = Offsets(second);
            Assert.Equal(10, offsets.Length);
            // With 100 slots, the first frame sits right after the table and the audio field: 8 +
            // 8 * 100 + 8 = 816. The audio field stays 0 because no wave was added.
            Assert.Equal(8ul + 8 * 100 + 8, offsets[0]);
            Assert.Equal(0ul, BitConverter.ToUInt64(second, 8 + 8 * 100));
        }
    }
}
