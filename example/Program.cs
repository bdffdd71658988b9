using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Dynamics.Video.FFMPEG;
using VideoBas;

namespace Example
{
	/// <summary>
	/// Uses the two libraries as the show controller does: registers FFmpeg, moves a sound into the
	/// show's media folder and records about two seconds of generated frames with it into an .rtv.
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: mono Example.exe <show file> <wav file>");
				return 1;
			}
			string show = Path.GetFullPath(args[0]);
			using (new AudioExtractor())
			{
				Console.WriteLine("FFmpeg registered");
			}
			Base.StageSetRegistryKey("ShowController", "Video");

			string media = Base.StageMoveMedia(show, args[1]);
			string moved = Path.Combine(Path.GetDirectoryName(show), "MediaFiles", media);
			Console.WriteLine("Moved " + media + " to " + moved + ", in the show folder: " + Base.StageCheckVideoPath(show, moved));

			const int width = 320, height = 240, frames = 50;
			Console.WriteLine("Pick the .rtv to record into");
			RecordBase.InitializeShowCapture(width, height, frames * 40);
			RecordBase.RecordStart();
			int[] pixels = new int[width * height];
			for (int frame = 0; frame < frames; frame++)
			{
				// A bright bar that moves across a dark blue frame.
				for (int i = 0; i < pixels.Length; i++)
					pixels[i] = Math.Abs(i % width - frame * width / frames) < 10 ? unchecked((int)0xFFFFFF00) : unchecked((int)0xFF000040);
				IntPtr buffer = RecordBase.RecordGetBuffer();
				Marshal.Copy(pixels, 0, buffer, pixels.Length);
				while (!RecordBase.RecordCheckTime()) Thread.Sleep(1);
				RecordBase.RecordAddFrame(buffer);
			}
			// Gives the recording thread time to encode the last frames.
			Thread.Sleep(500);
			RecordBase.RecordStop();
			RecordBase.RecordAddAudio(moved);
			RecordBase.RecordClose();
			Console.WriteLine("Recorded " + frames + " frames and " + media);
			return 0;
		}
	}
}
