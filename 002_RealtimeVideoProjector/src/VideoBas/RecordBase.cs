using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace VideoBas
{
	/// <summary>
	/// RecordBase for controlling the recording
	/// </summary>
	public class RecordBase
	{
		/// <summary>
		/// Frames handed over by RecordAddFrame wait here until the recording thread encodes them;
		/// the queue is safe for the adding thread and the recording thread at once.
		/// </summary>
		private static ConcurrentQueue<IntPtr> q;


		private static bool recordingEnabled;
		private static FileStream fs;


		private static int width;
		private static int height;
		/// <summary>
		/// File offset of each encoded frame, indexed by frame number; written back into the header
		/// when the recording is closed.
		/// </summary>
		private static ulong[] pointers;
		private static ulong audPointer;
		private static EncoderParameters myEncoderParameters;
		private static ImageCodecInfo jpgEncoder;
		private static int currentFrame;
		private static DateTime start;
		private static DateTime lastframe;
		private static int msPerFrame;
		private static TimeSpan frameTimespan;
		private static Thread recordingThread = null;
		private static bool hasAudio;
		private static IntPtr bufferBase;
		private static IntPtr[] imageBuffers;
		private static int bufferIndex = 0;
		private static float framerate = 25;
		private static TimeSpan ahead;

		/// <summary>
		/// Checks frame time
		/// </summary>
		/// <returns></returns>
		public static bool RecordCheckTime()
		{
			// True once a full frame interval has passed since the last frame time, which
			// RecordAddFrame keeps on a fixed grid.
			return lastframe.AddMilliseconds(msPerFrame) <= DateTime.Now;

		}

		/// <summary>
		/// starts the recording
		/// </summary>
		public static void RecordStart()
		{
			// Only starts after InitializeShowCapture has made the thread and opened the file; a
			// Thread object can be started once, so each recording needs a new initialization.
			if (recordingThread != null && fs != null)
			{
				recordingEnabled = true;
				recordingThread.Start();
				start = DateTime.Now;
			}
		}

		/// <summary>
		/// Initializes a new show capture
		/// </summary>
		public static void InitializeShowCapture(int width, int height, int expectedLengthMS)
		{
			RecordBase.width = width;
			RecordBase.height = height;


			q = new ConcurrentQueue<IntPtr>();

			recordingThread = new Thread(ThreadFunc);
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Filter = "Realtime-Video-File(*.rtv)|*.rtv";
			while (saveFileDialog.ShowDialog() != DialogResult.OK) ;

			fs = new FileStream(saveFileDialog.FileName, FileMode.Create);
			framerate = 25;
			// With 25 fps the integer division gives 40 ms per frame.
			msPerFrame = 1000 / (int)framerate;
			frameTimespan = new TimeSpan(0, 0, 0, 0, msPerFrame);
			// Pointer table size is fixed in the header, with 100 spare slots; for example, 60000
			// ms at 40 ms gives 1500 + 100 = 1600 slots. Frames beyond that are counted but not
			// written.
			int numPtrs = (int)((double)expectedLengthMS / msPerFrame + 100);
			pointers = new ulong[numPtrs];
			//Write Header
			fs.Write(BitConverter.GetBytes(framerate), 0, 4);
			// Header layout: float framerate (4 bytes), int slot count (4 bytes), then 8 bytes per
			// frame slot, then one 8-byte audio offset; RecordClose rewrites these same positions.
			fs.Write(BitConverter.GetBytes(pointers.Length), 0, 4);
			var zeroPtr = BitConverter.GetBytes((UInt64)0);
			for (int i = 0; i < pointers.Length; i++)
			{
				fs.Write(zeroPtr, 0, 8);
			}
			//Pointer for audio file
			fs.Write(zeroPtr, 0, 8);

			lastframe = DateTime.Now;
			jpgEncoder = GetEncoder(ImageFormat.Jpeg);
			myEncoderParameters = new EncoderParameters(1);
			myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);


			// Ten frame slots of width*height*16 bytes each, four times the 4 bytes per pixel the
			// Bitmap reads.
			bufferBase = Marshal.AllocHGlobal(width * height * 4 * 4 * 10);//Allocate space for storing 10 frames 

			imageBuffers = new IntPtr[10];
			for (int i = 0; i < imageBuffers.Length; i++)
			{
				imageBuffers[i] = bufferBase + width * height * 4 * 4 * i;
			}

			hasAudio = false;
			currentFrame = 0;
			bufferIndex = 0;
			audPointer = 0;
		}
		
		/// <summary>
		/// holds the threadfunction thats running during recording
		/// </summary>
		private static unsafe void ThreadFunc()
		{
			// After RecordStop the frames still queued are written before the thread ends.
			while (recordingEnabled || !q.IsEmpty)
			{

				IntPtr p;
				if (q.TryDequeue(out p))
				{
					if (currentFrame >= pointers.Length)
					{
						currentFrame++;
						continue;
					}

					// The Bitmap wraps the queued buffer without copying, so the buffer must stay
					// untouched until the frame is saved.
					Bitmap bmp = new Bitmap(width, height, width * 4, PixelFormat.Format32bppArgb, p);



					// Frame offset is taken before saving, so it points to the start of this
					// frame's JPEG data.
					pointers[currentFrame] = (UInt64)fs.Position;

					BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

					UInt64* extraPtr = (UInt64*)data.Scan0.ToPointer();
					// Each 64-bit step covers two 32-bit pixels and sets both alpha bytes, so
					// width*height/2 steps cover the image; with an odd pixel count the last pixel
					// is skipped.
					UInt64* maxPtr = extraPtr + (width * height) / 2;
					//Fix alpha
					while (extraPtr < maxPtr)
					{
						(*extraPtr++) |= 0xFF000000FF000000;
					}

					bmp.UnlockBits(data);
					bmp.Save(fs, jpgEncoder, myEncoderParameters);
					bmp.Dispose();
					currentFrame++;
					Debug.WriteLine("+");

				}
				// The loop polls without waiting when the queue is empty.
				Debug.Write("-");

			}
		}

		/// <summary>
		/// Gets the encoder.
		/// </summary>
		/// <param name="format">The format.</param>
		/// <returns></returns>
		static ImageCodecInfo GetEncoder(ImageFormat format)
		{
			// Uses the encoder list; the JPEG entry's FormatID matches, and returns null if none
			// does.
			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
			foreach (ImageCodecInfo codec in codecs)
			{
				if (codec.FormatID == format.Guid)
				{
					return codec;
				}
			}
			return null;
		}


		/// <summary>
		/// Stops the comple recording
		/// </summary>
		public static void RecordStop()
		{
			Debug.WriteLine("RecordStop");

			//Stop recording thread
			if (recordingThread != null)
			{
				recordingEnabled = false;
				// Waits for the thread to write the frames still queued before the file can be
				// closed.
				recordingThread.Join();
				recordingThread = null;
			}

		}

		/// <summary>
		/// Adds a waveform to the recording.
		/// </summary>
		/// <param name="waveFileName">Name of the wave file.</param>
		public static void RecordAddAudio(string waveFileName)
		{
			// Appends the whole wave file after the frames and keeps its offset for the header;
			// a recording takes one wave file.
			if (File.Exists(waveFileName) && !hasAudio)
			{
				byte[] wavData = File.ReadAllBytes(waveFileName);
				audPointer = (UInt64)fs.Position;
				fs.Write(wavData, 0, wavData.Length);
				hasAudio = true;
			}
		}




		/// <summary>
		/// Gets the next avaialble record buffer.
		/// </summary>
		/// <returns></returns>
		public static IntPtr RecordGetBuffer()
		{
			// Cycles through the ten slots; an eleventh frame handed out before the first is
			// encoded overwrites it.
			if (bufferIndex >= imageBuffers.Length) bufferIndex = 0;
			return imageBuffers[bufferIndex++];
		}
		/// <summary>
		/// Adds the frame to the recording queue.
		/// </summary>
		/// <param name="frame">The frame.</param>
		public static void RecordAddFrame(IntPtr frame)
		{
			//Calculate if framerate is broken.
			ahead = (DateTime.Now - lastframe).Subtract(frameTimespan);
			// Moves the reference time back by the overrun so later frames stay on the fixed grid;
			// e.g. a frame 50 ms after the last with a 40 ms interval sets lastframe 10 ms earlier
			// than now.
			lastframe = DateTime.Now.Subtract(ahead);
			q.Enqueue(frame);
		}

		/// <summary>
		/// Closes the current recording and free up the allocated buffers and streams
		/// </summary>
		public static void RecordClose()
		{
			Debug.WriteLine("RecordClose");
			try
			{


				if (fs != null)
				{
					
					fs.Seek(0, SeekOrigin.Begin);
					var lastLength = lastframe - start;
					// Actual rate is recomputed from elapsed time and frame count, e.g. 400 frames
					// over 20000 ms give 20 fps. With no frames it divides by zero.
					framerate = 1000 / ((float)lastLength.TotalMilliseconds / currentFrame);

					fs.Write(BitConverter.GetBytes(framerate), 0, 4);
					// Skips the 4-byte framerate and the 4-byte slot count, which stays unchanged.
					fs.Seek(8, SeekOrigin.Begin);
					for (int i = 0; i < pointers.Length; i++)
					{
						fs.Write(BitConverter.GetBytes(pointers[i]), 0, 8);
					}
					//Write audio pointer
					fs.Write(BitConverter.GetBytes(audPointer), 0, 8);


					fs.Close();
					fs = null;
					// The native frame memory is freed only after the file is closed; the pointers
					// handed out earlier become invalid.
					Marshal.FreeHGlobal(bufferBase);
					for (int i = 0; i < imageBuffers.Length; i++)
					{
						imageBuffers[i] = IntPtr.Zero;
					}
				}
			}
			catch { }
		}







	}
}
