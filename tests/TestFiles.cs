/*
 * Gives each test its own new folder under the temp path, and writes a small PCM wave file for the
 * recorder tests to attach.
 */
using System;
using System.IO;

namespace RealtimeVideoProjector.Tests
{
    /// <summary>
    /// Temporary folders and files for the tests.
    /// </summary>
    internal static class TestFiles
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rvp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes a short silent PCM .wav into the folder.
        /// </summary>
        public static string Wave(string dir)
        {
            string path = Path.Combine(dir, "sound.wav");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                int data = 8000;
                w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: 4 for WAVE, 24 for the fmt
                // chunk and 8 for the data header, so 36 + 8000.
                w.Write(36 + data);
                w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                // Mono 8-bit at 8000 samples a second, so 8000 zero bytes last one second.
                w.Write(8000);
                w.Write(8000);
                w.Write((short)1);
                w.Write((short)8);
                w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                w.Write(data);
                w.Write(new byte[data]);
            }
            return path;
        }
    }
}
