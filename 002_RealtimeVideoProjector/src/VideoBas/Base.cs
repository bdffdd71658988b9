using System;
using System.Linq;
using System.ServiceModel;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Timers;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using RealtimeVideoProjector;

namespace VideoBas
{
	/// <summary>
	/// Base for Dynamics, entry point for all videobase functions
	/// </summary>
	public static class Base
	{
		private static Thread thread;
		private static ManualResetEvent splashStart;
		private static int routing;

		/// <summary>
		/// Holds the videoprojector instance
		/// </summary>
		private static VirtualVideoProjector localprojector = null;
		private static String localprojectorName = null;
		private static Process localProjectorProcess = null;
		/// <summary>
		/// Holds the registry key name
		/// </summary>
		private static String key = null;
		public static Process LocalProcess=null;

		/// <summary>
		/// Initializes the videobase (all values and stuff on local side)
		/// </summary>
		public static void StageInit()
		{
			splashStart = new ManualResetEvent(false);

			CheckProcess();

			// Channel creation does not connect, so this is not null; a missing projector only
			// shows up on the first call.
			IVideoProjectorService service = CreateServiceInstance("net.pipe://localhost/RealtimeVideoProjectorService");
			while (service == null)
			{
				MessageBox.Show("DEBUG: Projector not started... please start projector.");
			}

			var instance = new VideoProjectorServiceAdapter(service);
			if (localprojector != null)
			{
				// CheckProcess has restarted the projector, so the wrapper with the old channel
				// and clips is let go and a new one made.
				localprojector.StageExit();
			}
			localprojector = new VirtualVideoProjector(1);
			localprojectorName = "local";
			localprojector.AddProjector("local", instance);

		}

		/// <summary>
		/// Checks the process.
		/// </summary>
		private static void CheckProcess()
		{
			Process[] processes;
			do
			{
				processes = Process.GetProcessesByName("RealtimeVideoProjector");

				// Each running projector is asked to exit via its service and given about 1.5
				// seconds; if that call throws, the process is killed.
				foreach (Process process in processes)
				{
					try
					{


						var instance = CreateServiceInstance("net.pipe://localhost/RealtimeVideoProjectorService");
						instance.StageExit();
						for (int i = 0; i < 15; i++)
						{
							
								Thread.Sleep(100);
								Application.DoEvents();
							
						}
					}
					catch
					{
						try
						{
							process.Kill();
						}
						catch
						{
							MessageBox.Show("RealtimeVideoProjector.exe is already running and can not be closed, please close it first by using the Task-Manager", "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
						}
					}
				}

			} while ((processes=Process.GetProcessesByName("RealtimeVideoProjector")).Length > 0);

			string loc = Assembly.GetExecutingAssembly().Location;
			loc = Path.GetDirectoryName(loc);
			
			ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(loc, "RealtimeVideoProjector.exe");
			if (File.Exists(startInfo.FileName))
			{
				// The argument "local" is passed to the started projector.
				startInfo.Arguments = "local";
				LocalProcess=Process.Start(startInfo);
				int num=0;
				// Pings the new process up to five times, one second apart, before reporting no
				// connection.
				for (num = 0; num < 5; num++)
				{
					Thread.Sleep(1000);

					ChannelFactory<IVideoProjectorService> pipeFactory = null;
					try
					{
						//WAIT FOR STARTUP and connection
						string EndPoint = "net.pipe://localhost/RealtimeVideoProjectorService";
						NetNamedPipeBinding NamedPipeBinding = new NetNamedPipeBinding();
						pipeFactory = new ChannelFactory<IVideoProjectorService>(NamedPipeBinding);
						// Specify the address of the service
						EndpointAddress address = new EndpointAddress(EndPoint);

						// Instantiate the interface of the service
						var instance = pipeFactory.CreateChannel(address);
						if (instance.Ping())
						{
							pipeFactory.Close();
							break;
						}
						pipeFactory.Close();
					}
					catch
					{
						if (pipeFactory != null) pipeFactory.Abort();
					}
				}
				// num reaches 5 only when no ping succeeded, since a success breaks out earlier.
				if (num >= 5)
				{
					MessageBox.Show("No connection to the Projector program could be found.","Error");
				}
			}
			else
			{
				MessageBox.Show("'RealtimeVideoProjector.exe' not found in Dynamics installation directory.", "Error");
			}
		}

		#region Helper

		/// <summary>
		/// Creates a client instance for communication
		/// </summary>
		/// <returns></returns>
		internal static IVideoProjectorService CreateServiceInstance(string endPoint)
		{
			NetNamedPipeBinding NamedPipeBinding = new NetNamedPipeBinding();
			ChannelFactory<IVideoProjectorService> pipeFactory = new ChannelFactory<IVideoProjectorService>(NamedPipeBinding);
			// Specify the address of the service
			EndpointAddress address = new EndpointAddress(endPoint);

			// Instantiate the interface of the service
			return pipeFactory.CreateChannel(address);
		}
		#endregion

		public static void StageSetRegistryKey(string programmKey, string effectKey)
		{

			// Builds the full key path including the HKEY_CURRENT_USER root name.
			key = Registry.CurrentUser.Name + @"\Software\" + programmKey + @"\" + effectKey;

		}










		/// <summary>
		/// Reload config
		/// </summary>
		public static void StageReloadConfig()
		{
			if (localprojector == null) return;
			localprojector.StageReloadConfig();
		}


		/// <summary>
		/// Changes the Projectoroutput to visible.
		/// </summary>
		public static void StageShow()
		{
			if (localprojector == null) return;
			localprojector.StageShow();
		}

		/// <summary>
		/// Changes the Projectoroutput to invisible. See StageShow for info about this function
		/// </summary>
		public static void StageHide()
		{
			if (localprojector == null) return;
			localprojector.StageHide();
		}

		/// <summary>
		/// Gets the presentation view state.
		/// </summary>
		/// <returns></returns>
		public static bool StageGetViewState()
		{
			if (localprojector == null) return false;
			return localprojector.StageGetViewState();
		}

		/// <summary>
		/// Determines whether this instance is initialized.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance is initialized; otherwise, <c>false</c>.
		/// </returns>
		public static bool StageIsInitialized()
		{
			return localprojector != null;
		}

		/// <summary>
		/// Exits the Videobase and closes the projector processes
		/// </summary>
		public static void StageExit()
		{
			if (LocalProcess != null && !LocalProcess.HasExited)
			{
				LocalProcess.Kill();
			}
			if (localProjectorProcess != null)
			{
				localProjectorProcess.CloseMainWindow();
			}

			// Throws if StageInit was never called, since localprojector is null then.
			localprojector.StageExit();
		}









		/// <summary>
		/// Clears the internal content within the stage
		/// </summary>
		public static void StageClear()
		{
			localprojector.StageClear();
		}

		/// <summary>
		/// Checks the name of the loaded show file to check if a video
		/// is already in the right position
		/// </summary>
		/// <param name="rtdFileName">current showfile name</param>
		/// <param name="file"></param>
		/// <returns></returns>
		public static bool StageCheckVideoPath(String rtdFileName, String file)
		{
			if (Path.HasExtension(rtdFileName)) rtdFileName = Path.GetDirectoryName(rtdFileName);

			// Case-insensitive substring check of the show file's folder within the media path.
			return file.ToLower().Contains(rtdFileName.ToLower());
		}

		/// <summary>
		/// Moves the media to the given rtdFileName.
		/// </summary>
		/// <param name="rtdFileName">Name of the RTD file.</param>
		/// <param name="file">The file.</param>
		/// <returns></returns>
		public static string StageMoveMedia(string rtdFileName, string file)
		{
			// GetDirectoryName returns null for a root path, so the root itself is used as the
			// folder.
			if (Path.GetDirectoryName(rtdFileName) == null)
				rtdFileName = Path.GetPathRoot(rtdFileName);
			else
				rtdFileName = Path.GetDirectoryName(rtdFileName);
			string mediaPath = Path.Combine(rtdFileName, "MediaFiles");
			if (!Directory.Exists(mediaPath)) Directory.CreateDirectory(mediaPath);
			// An existing file of the same name in MediaFiles is kept and not overwritten.
			if (!File.Exists(Path.Combine(mediaPath, Path.GetFileName(file))))
				File.Copy(file, Path.Combine(mediaPath, Path.GetFileName(file)));
			return Path.GetFileName(file);
		}

		/// <summary>
		/// Loads the video.
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="file">The file.</param>
		/// <param name="rtdFileName">Name of the RTD file.</param>
		/// <returns></returns>
		public static int StageLoadVideo(int track, String file, String rtdFileName)
		{
			//Check file and path
			if (!File.Exists(file))
			{
				//Get path of rtd
				if (Path.GetDirectoryName(rtdFileName) == null)
					rtdFileName = Path.GetPathRoot(rtdFileName);
				else
					rtdFileName = Path.GetDirectoryName(rtdFileName);
				// Lookup order: the given path, then the show folder, then its MediaFiles
				// subfolder; if none exists the original path is still passed on after the
				// message.
				if (!File.Exists(Path.Combine(rtdFileName, Path.GetFileName(file))))
				{
					if (!File.Exists(Path.Combine(rtdFileName, "MediaFiles", Path.GetFileName(file))))
					{
						MessageBox.Show("Error, file '" + file + "' not found!");
					}
					else
					{
						file = Path.Combine(rtdFileName, "MediaFiles", Path.GetFileName(file));
					}
				}
				else
				{
					file = Path.Combine(rtdFileName, Path.GetFileName(file));
				}
			}

			int handle = 0;
			if (localprojector != null)
				handle = localprojector.StageLoadVideo(track, file);
			else
				handle = -1;
			// Fixed half-second pause after each load before returning the handle.
			Thread.Sleep(500);
			return handle;
		}

		/// <summary>
		/// Reloads the video.
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="id">The id.</param>
		/// <param name="file">The file.</param>
		/// <param name="rtdFileName">Name of the RTD file.</param>
		/// <returns></returns>
		public static int StageReLoadVideo(int track, int id, String file, String rtdFileName)
		{
			//Check file and path
			if (!File.Exists(file))
			{
				//Get path of rtd
				if (Path.GetDirectoryName(rtdFileName) == null)
					rtdFileName = Path.GetPathRoot(rtdFileName);
				else
					rtdFileName = Path.GetDirectoryName(rtdFileName);
				if (!File.Exists(Path.Combine(rtdFileName, Path.GetFileName(file))))
				{
					if (!File.Exists(Path.Combine(rtdFileName, "MediaFiles", Path.GetFileName(file))))
					{
						MessageBox.Show("Error, file '" + file + "' not found!");
					}
					else
					{
						file = Path.Combine(rtdFileName, "MediaFiles", Path.GetFileName(file));
					}
				}
				else
				{
					file = Path.Combine(rtdFileName, Path.GetFileName(file));
				}
			}
			int handle = 0;
			if (localprojector != null)
				handle = localprojector.StageReLoadVideo(track, id, file);
			else
				handle = -1;
			Thread.Sleep(500);
			if (localprojector != null) localprojector.UpdateStrip(track, id);
			return handle;
		}

		/// <summary>
		/// Check if track exists
		/// </summary>
		/// <param name="track"></param>
		/// <returns>true if track exists</returns>
		public static bool StageCheckTrack(int track)
		{
			if (localprojector != null)
				return localprojector.StageCheckTrack(track);
			else
				return false;
		}

		/// <summary>
		/// Check if dragdrop is allowed
		/// </summary>
		/// <param name="track"></param>
		/// <param name="newtrack"></param>
		public static bool StageVideoCheckDragDrop(int track, int newtrack)
		{
			if (localprojector != null)
				return localprojector.StageVideoCheckDragDrop(track, newtrack);
			else
				return false;
		}



		/// <summary>
		/// Start/Stop Dragdrop
		/// </summary>
		/// <param name="track"></param>
		/// <param name="id"></param>
		/// <param name="newtrack"></param>
		public static int StageVideoDragDrop(int track, int id, int newtrack)
		{
			if (localprojector != null)
				return localprojector.StageVideoDragDrop(track, id, newtrack);
			else
				return -1;
		}

		public static int StageAddLaserKey(int track)
		{   
			if (localprojector != null)
				return localprojector.StageAddLaserKey(track);
			else
				return -1;
		}

		public static void StageUpdateLaserKey(int track, int routing, IntPtr displaygetpreviewbuffercnt, IntPtr displaygetpreviewbuffervector)
		{
			if(localprojector != null)
				localprojector.UpdateLaserKey(track, routing, displaygetpreviewbuffercnt, displaygetpreviewbuffervector);
		}

		/// <summary>
		/// Plays the video.
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="id">The id.</param>
		/// <param name="pos">The pos.</param>
		public static void StagePlayVideo(int track, int id, double pos)
		{
			if (localprojector != null) localprojector.StagePlayVideo(track, id, pos);
		}

		/// <summary>
		/// Stops the video.
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="id">The id.</param>
		public static void StageStopVideo(int track, int id)
		{
			if (localprojector != null) localprojector.StageStopVideo(track, id);
		}

		/// <summary>
		/// Checks the time to align Video with timeline.
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="id">The id.</param>
		/// <param name="posMS">The pos MS.</param>
		public static void StageCheckTime(int track, int id, UInt32 posMS, int diffMS)
		{
			if (localprojector != null) localprojector.StageCheckTime(track, id, posMS,diffMS);
		}

		/// <summary>
		/// Sets the video position.
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="id">The id.</param>
		/// <param name="posMS">The pos MS.</param>
		public static void StageSetVideoPos(int track, int id, double posMS)
		{
			if (localprojector != null)
				localprojector.StageSetVideoPos(track, id, posMS);
		}

		/// <summary>
		/// Sets the video position from a percentage value.
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="id">The id.</param>
		/// <param name="posPerc">The pos perc from 0.0 to 1.0.</param>
		public static void StageSetVideoPos2(int track, int id, double posPerc)
		{
			if (localprojector != null)
				localprojector.StageSetVideoPos2(track, id, posPerc);
		}

		/// <summary>
		/// Gets the video position.
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="id">The id.</param>
		/// <returns>Current position in ms</returns>
		public static double StageGetVideoPos(int track, int id)
		{
			if (localprojector != null) return localprojector.StageGetVideoPos(track, id);
			return 0;
		}

		/// <summary>
		/// Gets the total videolength
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="id">The id.</param>
		/// <returns>Video length in MS</returns>
		public static int StageGetVideoLength(int track, int id)
		{
			if (localprojector != null)
				return Convert.ToInt32(localprojector.StageGetVideoLength(track, id));
			else
				return 0;
		}


		public static uint StageGetDynamicMask(int track)
		{
			if (localprojector != null)
				return localprojector.GetDynamicMask(track);
			else
				return 0;
		}


		/// <summary>
		/// Unloads the video.
		/// </summary>
		/// <param name="track">The track.</param>
		/// <param name="id">The id.</param>
		public static void StageUnloadVideo(int track, int id)
		{
			if (localprojector != null) localprojector.StageUnloadVideo(track, id);
		}

		/// <summary>
		/// Sets the alpha.
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="alpha">The alpha.</param>
		public static void StageVideoAlpha(UInt32 trackMask, double alpha)
		{
			if (localprojector != null) localprojector.StageVideoAlpha(trackMask, alpha);
		}

		/// <summary>
		/// Inverts the keying.
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="invert">if set to <c>true</c> [invert].</param>
		public static void StageInvertKeying(UInt32 trackMask, bool invert)
		{
			if (localprojector != null) localprojector.StageInvertKeying(trackMask, invert);
		}
		
		/// <summary>
		/// Sets the video volume.
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="volume">The volume 0.0 to 1.0.</param>
		public static void StageVideoVolume(UInt32 trackMask, double volume)
		{
			if (localprojector != null) localprojector.StageVideoVolume(trackMask, volume);
		}

		/// <summary>
		/// Sets the video balance.
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="volume">The volume 0.0 is left, 0.5 is center, 1.0 is right.</param>
		public static void StageVideoBalance(UInt32 trackMask, double volume)
		{
			if (localprojector != null) localprojector.StageVideoBalance(trackMask, volume);
		}

		/// <summary>
		/// Sets the playback speed. BUT NOT SUPPORTED YET!
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="speed">The speed</param>
		public static void StageVideoSpeed(UInt32 trackMask, double speed)
		{
		}

		/// <summary>
		/// Sets the blursize.
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="blur">The blursize in pixels.</param>
		public static void StageVideoBlur(UInt32 trackMask, double blur)
		{
			if (localprojector != null) localprojector.StageVideoBlur(trackMask, blur);
		}
		
		/// <summary>
		/// Sets the video rotation.
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="angle">The angle.</param>
		public static void StageVideoRotation(UInt32 trackMask, double angle)
		{
			if (localprojector != null) localprojector.StageVideoRotation(trackMask, angle);
		}
		
		/// <summary>
		/// Sets the X of the Pivot
		/// </summary>
		/// <param name="trackMask"></param>
		/// <param name="pivotX"></param>
		public static void StageVideoPivotX(UInt32 trackMask, double pivotX)
		{
		}
		
		/// <summary>
		/// Sets the Y of the Pivot
		/// </summary>
		/// <param name="trackMask"></param>
		/// <param name="pivotY"></param>
		public static void StageVideoPivotY(UInt32 trackMask, double pivotY)
		{
		}

		/// <summary>
		/// Sets the video X.
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="X">The x.</param>
		public static void StageVideoX(UInt32 trackMask, double X)
		{
			if (localprojector != null) localprojector.StageVideoX(trackMask, X);
		}

		/// <summary>
		/// Sets the video Y.
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="Y">The y.</param>
		public static void StageVideoY(UInt32 trackMask, double Y)
		{
			if (localprojector != null) localprojector.StageVideoY(trackMask, Y);
		}

		/// <summary>
		/// Sets the width of the video.
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="width">The width.</param>
		public static void StageVideoWidth(UInt32 trackMask, double width)
		{
			if (localprojector != null) localprojector.StageVideoWidth(trackMask, width);
		}

		/// <summary>
		/// Sets the height of the video.
		/// </summary>
		/// <param name="trackMask">The track.</param>
		/// <param name="height">The height.</param>
		public static void StageVideoHeight(UInt32 trackMask, double height)
		{
			if (localprojector != null) localprojector.StageVideoHeight(trackMask, height);
		}

		/// <summary>
		/// Pauses the currently loaded videoeffect
		/// </summary>
		public static void StagePause()
		{
			if (localprojector != null)
				localprojector.StagePause();
		}



		#region Strip Helper
		public static bool StageVideoPaintStrip(int track, int id, IntPtr pDC, int x, int y, int cx, int cy, bool bActive)
		{

			return localprojector.PaintStrip(track, id, pDC, x, y, cx, cy, bActive);
		}
		#endregion


		#region Display API
		public static string StageGetScreens()
		{
			string names="";
			// Caches the projector's screen list; StageSetScreen indexes into this array, so this
			// must run first.
			screens = localprojector.GetProjektor(localprojectorName).Instance.GetScreens();
			foreach (var screen in screens)
			{
				// Names are joined with no separator.
				names += screen.deviceName;
			}
			return names;
		}

		public static ScreenInformation[] screens=null;

		public static void StagePaintScreenImage(IntPtr handle, int width, int height)
		{
			Screen[] allScreens = Screen.AllScreens;
			Graphics graph = Graphics.FromHwnd(handle);
			// 20 pixels of margin are kept; the smaller of the two scales is used so the whole
			// desktop fits with its aspect ratio kept.
			float zoomX = Convert.ToSingle(graph.VisibleClipBounds.Width-20) / SystemInformation.VirtualScreen.Width;
			float zoomY = Convert.ToSingle(graph.VisibleClipBounds.Height-20) / SystemInformation.VirtualScreen.Height;
			if(zoomX<zoomY)
				zoomY=zoomX;
			else
				zoomX=zoomY;
			// Centers the scaled desktop in the visible area.
			PointF origin = new PointF((graph.VisibleClipBounds.Width - SystemInformation.VirtualScreen.Width * zoomX) / 2, (graph.VisibleClipBounds.Height - SystemInformation.VirtualScreen.Height * zoomY) / 2);
			graph.Clear(Color.DarkGray);
			Font font = new Font("Arial", 8, FontStyle.Regular, GraphicsUnit.Point);
			foreach (Screen s in allScreens)
			{
				// Screen bounds are scaled from the virtual desktop's top left, so monitors at
				// negative coordinates land inside the preview too.
				RectangleF scaledRect = new RectangleF((s.Bounds.Left - SystemInformation.VirtualScreen.Left) * zoomX, (s.Bounds.Top - SystemInformation.VirtualScreen.Top) * zoomY, s.Bounds.Width * zoomX, s.Bounds.Height * zoomY);
				graph.FillRectangle(Brushes.LightSteelBlue, origin.X + scaledRect.Left + 2, origin.Y + scaledRect.Top + 2, scaledRect.Width - 4, scaledRect.Height - 4);
				graph.DrawRectangle(Pens.White, origin.X + scaledRect.Left + 2, origin.Y + scaledRect.Top + 2, scaledRect.Width - 4, scaledRect.Height - 4);
				PointF labelPos = new PointF(origin.X + scaledRect.Left + (scaledRect.Width / 2), origin.Y + scaledRect.Top + (scaledRect.Height / 2));
				string label = s.DeviceName.Replace(@"\\.\", "") + Environment.NewLine + "(" + s.Bounds.Width + "x" + s.Bounds.Height + ")";
				if (s.Primary)
				{
					label += Environment.NewLine + "Primary Screen";
				}
				SizeF txtSize=graph.MeasureString(label,font);

				graph.DrawString(label, font, Brushes.White, new PointF(labelPos.X-txtSize.Width/2, labelPos.Y-txtSize.Height/2));

			}
			font.Dispose();
			graph.Dispose();
		}

		public static void StageSetScreen(int screen, bool windowed, IntPtr parentWindowHandle)
		{
			// Only the screen index is used; windowed and parentWindowHandle are ignored.
			localprojector.GetProjektor(localprojectorName).Instance.SetScreen(screens[screen]);
		}
		#endregion






		/// <summary>
		/// Resumes playback
		/// </summary>
		public static void StageResume()
		{
			if (localprojector == null) return;
			localprojector.StageResume();
		}

		public static void StageStop()
		{
			if (localprojector == null) return;
			localprojector.StageStop();
		}

		/// <summary>
		/// Shows or hides the border of the projector output
		/// </summary>
		public static void ShowBorder(bool enabled)
		{
			if (localprojector == null) return;
			localprojector.ShowBorder(enabled);
		}




		public static void SetStageSettings(double rotate, double screwX, double screwY, double scaleX, double scaleY, double transformX, double transformY)
		{
			if (localprojector != null)
			{
				localprojector.StageSettings(rotate, screwX, screwY, scaleX, scaleY, transformX, transformY);
			}


		}


	}
}
