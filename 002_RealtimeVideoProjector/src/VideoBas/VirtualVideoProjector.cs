using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using RealtimeVideoProjector;

namespace VideoBas
{
	/// <summary>
	/// Stands for all projectors added to it: a command goes to every projector, a query is
	/// answered by the first one added. Clips are known to the controller by an int handle and to
	/// the projectors by a Guid.
	/// </summary>
	public class VirtualVideoProjector
	{
		/// <summary>
		/// A loaded clip: its Guid on the projectors, its track and its cached thumbnail strip.
		/// </summary>
		private class Clip
		{
			public Guid id;
			public int track;
			public Bitmap strip;
		}

		/// <summary>
		/// The laser software's native preview functions: the point count of a routing, and one
		/// point's x, y, blank and colour.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int PreviewBufferCount(int sc, IntPtr count);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int PreviewBufferVector(int sc, int index, IntPtr x, IntPtr y, IntPtr blank, IntPtr r, IntPtr g, IntPtr b);

		private readonly List<VideoProjectorServiceAdapter> projectors;
		private readonly Dictionary<string, VideoProjectorServiceAdapter> names;
		private readonly Dictionary<int, Clip> clips = new Dictionary<int, Clip>();
		/// <summary>
		/// Handles start at 1, since Base uses 0 and -1 for "none".
		/// </summary>
		private int nextHandle = 1;

		/// <summary>
		/// Creates a virtual projector for the given number of projectors.
		/// </summary>
		/// <param name="count">How many projectors it will hold.</param>
		public VirtualVideoProjector(int count)
		{
			projectors = new List<VideoProjectorServiceAdapter>(count);
			names = new Dictionary<string, VideoProjectorServiceAdapter>(count);
		}

		/// <summary>
		/// Adds a projector under a name.
		/// </summary>
		public void AddProjector(string name, VideoProjectorServiceAdapter projector)
		{
			names.Add(name, projector);
			projectors.Add(projector);
		}

		/// <summary>
		/// Gets the projector added under the name.
		/// </summary>
		public VideoProjectorServiceAdapter GetProjektor(string name)
		{
			return names[name];
		}

		#region Helper
		/// <summary>
		/// The projector that answers queries.
		/// </summary>
		private IVideoProjectorService First
		{
			get { return projectors[0].Instance; }
		}

		/// <summary>
		/// Sends a command to every projector.
		/// </summary>
		private void ForAll(Action<IVideoProjectorService> command)
		{
			foreach (VideoProjectorServiceAdapter projector in projectors)
			{
				command(projector.Instance);
			}
		}

		private int AddClip(int track, Guid id)
		{
			clips.Add(nextHandle, new Clip { id = id, track = track });
			return nextHandle++;
		}

		private void ForgetClips()
		{
			foreach (Clip clip in clips.Values)
			{
				if (clip.strip != null) clip.strip.Dispose();
			}
			clips.Clear();
		}
		#endregion

		#region Stage
		public void StageReloadConfig()
		{
			ForAll(p => p.StageReloadConfig());
		}

		public void StageShow()
		{
			ForAll(p => p.StageShow());
		}

		public void StageHide()
		{
			ForAll(p => p.StageHide());
		}

		public bool StageGetViewState()
		{
			return First.StageGetViewState();
		}

		public void StagePause()
		{
			ForAll(p => p.StagePause());
		}

		public void StageResume()
		{
			ForAll(p => p.StageResume());
		}

		public void StageStop()
		{
			ForAll(p => p.StageStop());
		}

		/// <summary>
		/// Clears the stages and forgets all clips.
		/// </summary>
		public void StageClear()
		{
			ForAll(p => p.StageClear());
			ForgetClips();
		}

		public void ShowBorder(bool enabled)
		{
			ForAll(p => p.ShowBorder(enabled));
		}

		public void StageSettings(double rotate, double screwX, double screwY, double scaleX, double scaleY, double transformX, double transformY)
		{
			ForAll(p => p.SetStageSettings(rotate, screwX, screwY, scaleX, scaleY, transformX, transformY));
		}

		/// <summary>
		/// Base.StageExit has already ended the local projector process, so no projector is called:
		/// the channels are aborted and the clips forgotten.
		/// </summary>
		public void StageExit()
		{
			foreach (VideoProjectorServiceAdapter projector in projectors)
			{
				((ICommunicationObject)projector.Instance).Abort();
			}
			ForgetClips();
		}
		#endregion

		#region Clips
		/// <summary>
		/// Loads a file on every projector.
		/// </summary>
		/// <returns>The new clip's handle</returns>
		public int StageLoadVideo(int track, string file)
		{
			Guid id = Guid.NewGuid();
			ForAll(p => p.StageLoadVideo(track, file, id));
			return AddClip(track, id);
		}

		/// <summary>
		/// Adds a laser key on every projector.
		/// </summary>
		/// <returns>The new key's handle</returns>
		public int StageAddLaserKey(int track)
		{
			Guid id = Guid.NewGuid();
			ForAll(p => p.StageAddLaserKey(track, id));
			return AddClip(track, id);
		}

		public int StageReLoadVideo(int track, int id, string file)
		{
			Clip clip;
			if (!clips.TryGetValue(id, out clip)) return -1;
			ForAll(p => p.StageReLoadVideo(track, clip.id, file));
			return id;
		}

		public bool StagePlayVideo(int track, int id, double pos)
		{
			Clip clip;
			if (!clips.TryGetValue(id, out clip)) return false;
			// Every projector plays the clip; the first one's answer is returned.
			bool[] played = projectors.Select(p => p.Instance.StagePlayVideo(track, clip.id, pos)).ToArray();
			return played[0];
		}

		public void StageStopVideo(int track, int id)
		{
			Clip clip;
			if (clips.TryGetValue(id, out clip)) ForAll(p => p.StageStopVideo(track, clip.id));
		}

		public void StageCheckTime(int track, int id, uint posMS, int diffMS)
		{
			Clip clip;
			if (clips.TryGetValue(id, out clip)) ForAll(p => p.StageCheckTime(track, clip.id, posMS, diffMS));
		}

		public void StageSetVideoPos(int track, int id, double posMS)
		{
			Clip clip;
			if (clips.TryGetValue(id, out clip)) ForAll(p => p.StageSetVideoPos(track, clip.id, posMS));
		}

		public void StageSetVideoPos2(int track, int id, double posPerc)
		{
			Clip clip;
			if (clips.TryGetValue(id, out clip)) ForAll(p => p.StageSetVideoPos2(track, clip.id, posPerc));
		}

		public double StageGetVideoPos(int track, int id)
		{
			Clip clip;
			if (!clips.TryGetValue(id, out clip)) return 0;
			return First.StageGetVideoPos(track, clip.id);
		}

		public int StageGetVideoLength(int track, int id)
		{
			Clip clip;
			if (!clips.TryGetValue(id, out clip)) return 0;
			return First.StageGetVideoLength(track, clip.id);
		}

		/// <summary>
		/// Unloads the clip on every projector and forgets its handle.
		/// </summary>
		public void StageUnloadVideo(int track, int id)
		{
			Clip clip;
			if (!clips.TryGetValue(id, out clip)) return;
			ForAll(p => p.StageUnloadVideo(track, clip.id));
			if (clip.strip != null) clip.strip.Dispose();
			clips.Remove(id);
		}

		/// <summary>
		/// True while a clip is on the track.
		/// </summary>
		public bool StageCheckTrack(int track)
		{
			return clips.Values.Any(c => c.track == track);
		}

		/// <summary>
		/// A drag is allowed when the source track holds a clip.
		/// </summary>
		public bool StageVideoCheckDragDrop(int track, int newtrack)
		{
			return StageCheckTrack(track);
		}

		/// <summary>
		/// Moves the clip to the new track.
		/// </summary>
		/// <returns>The clip's handle</returns>
		public int StageVideoDragDrop(int track, int id, int newtrack)
		{
			Clip clip;
			if (!clips.TryGetValue(id, out clip)) return -1;
			ForAll(p => p.StageVideoDragDrop(track, clip.id, newtrack));
			clip.track = newtrack;
			return id;
		}
		#endregion

		#region Effects
		/// <summary>
		/// The mask bit of a track, as the projector keys its tracks.
		/// </summary>
		public uint GetDynamicMask(int track)
		{
			return 1u << track;
		}

		public void StageVideoAlpha(uint trackMask, double alpha)
		{
			ForAll(p => p.StageVideoAlpha(trackMask, alpha));
		}

		public void StageInvertKeying(uint trackMask, bool invert)
		{
			ForAll(p => p.StageInvertKeying(trackMask, invert));
		}

		public void StageVideoVolume(uint trackMask, double volume)
		{
			ForAll(p => p.StageVideoVolume(trackMask, volume));
		}

		public void StageVideoBalance(uint trackMask, double volume)
		{
			ForAll(p => p.StageVideoBalance(trackMask, volume));
		}

		public void StageVideoBlur(uint trackMask, double blur)
		{
			ForAll(p => p.StageVideoBlur(trackMask, blur));
		}

		public void StageVideoRotation(uint trackMask, double angle)
		{
			ForAll(p => p.StageVideoRotation(trackMask, angle));
		}

		public void StageVideoX(uint trackMask, double X)
		{
			ForAll(p => p.StageVideoX(trackMask, X));
		}

		public void StageVideoY(uint trackMask, double Y)
		{
			ForAll(p => p.StageVideoY(trackMask, Y));
		}

		public void StageVideoWidth(uint trackMask, double width)
		{
			ForAll(p => p.StageVideoWidth(trackMask, width));
		}

		public void StageVideoHeight(uint trackMask, double height)
		{
			ForAll(p => p.StageVideoHeight(trackMask, height));
		}
		#endregion

		#region Laser key
		/// <summary>
		/// Reads the routing's preview points through the laser software's native functions and
		/// sends them to the projectors as the keying buffer.
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="routing">The routing whose points are read.</param>
		/// <param name="displaygetpreviewbuffercnt">int (int sc, IntPtr count), writes a ushort count.</param>
		/// <param name="displaygetpreviewbuffervector">Writes int x, int y and bytes blank, r, g, b of one point.</param>
		public unsafe void UpdateLaserKey(int track, int routing, IntPtr displaygetpreviewbuffercnt, IntPtr displaygetpreviewbuffervector)
		{
			var getCount = (PreviewBufferCount)Marshal.GetDelegateForFunctionPointer(displaygetpreviewbuffercnt, typeof(PreviewBufferCount));
			var getVector = (PreviewBufferVector)Marshal.GetDelegateForFunctionPointer(displaygetpreviewbuffervector, typeof(PreviewBufferVector));
			ushort cnt = 0;
			int x, y;
			byte bl, r, g, b;
			getCount(routing, new IntPtr(&cnt));
			LaserPoint[] points = new LaserPoint[cnt];
			for (int i = 0; i < cnt; i++)
			{
				getVector(routing, i, new IntPtr(&x), new IntPtr(&y), new IntPtr(&bl), new IntPtr(&r), new IntPtr(&g), new IntPtr(&b));
				points[i] = new LaserPoint { x = x, y = y, bl = bl, r = r, g = g, b = b };
			}
			ForAll(p => p.StageSetKeyingBuffer(points));
		}
		#endregion

		#region Strip
		/// <summary>
		/// Paints the clip's thumbnail strip into a device context.
		/// </summary>
		/// <param name="bActive">Marks the selected clip with a highlight frame.</param>
		/// <returns>false for an unknown clip or when there is no image</returns>
		public bool PaintStrip(int track, int id, IntPtr hdc, int x, int y, int cx, int cy, bool bActive)
		{
			Clip clip;
			if (!clips.TryGetValue(id, out clip)) return false;
			if (clip.strip == null || clip.strip.Width != cx || clip.strip.Height != cy)
			{
				if (clip.strip != null) clip.strip.Dispose();
				clip.strip = FetchStrip(clip, cx, cy);
			}
			if (clip.strip == null) return false;
			using (Graphics g = Graphics.FromHdc(hdc))
			{
				g.DrawImage(clip.strip, x, y, cx, cy);
				if (bActive) g.DrawRectangle(Pens.Yellow, x, y, cx - 1, cy - 1);
			}
			return true;
		}

		/// <summary>
		/// Fetches the clip's strip again at its last size, after the clip was reloaded.
		/// </summary>
		public void UpdateStrip(int track, int id)
		{
			Clip clip;
			if (!clips.TryGetValue(id, out clip) || clip.strip == null) return;
			Bitmap old = clip.strip;
			clip.strip = FetchStrip(clip, old.Width, old.Height);
			old.Dispose();
		}

		/// <summary>
		/// Builds a strip cx wide and cy high from thumbnails side by side, each taken at the
		/// fraction of the clip that its x position stands for.
		/// </summary>
		/// <returns>null when the projector has no image</returns>
		private Bitmap FetchStrip(Clip clip, int cx, int cy)
		{
			Bitmap strip = new Bitmap(cx, cy);
			using (Graphics g = Graphics.FromImage(strip))
			{
				for (int x = 0; x < cx; )
				{
					byte[] bmp = First.GetThumpnail(clip.track, clip.id, (double)x / cx, cy);
					// A one-byte answer means the projector has no image.
					if (bmp.Length <= 1)
					{
						strip.Dispose();
						return null;
					}
					using (Bitmap thumbnail = new Bitmap(new MemoryStream(bmp)))
					{
						g.DrawImage(thumbnail, x, 0, thumbnail.Width, cy);
						x += thumbnail.Width;
					}
				}
			}
			return strip;
		}
		#endregion
	}
}
