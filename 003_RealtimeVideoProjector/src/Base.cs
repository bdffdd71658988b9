using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace RealtimeVideoProjector
{
    /// <summary>
    /// Holds the one stage window and answers the service's calls through it. The calls arrive on
    /// the UI thread, since the host is opened in Application_Startup.
    /// </summary>
    static class Base
    {
        public static ServiceHost serviceHost;
        private static Stage stage;
        /// <summary>
        /// The settings last applied by PreviewSettings, stored by CommitSettings.
        /// </summary>
        private static RealTimeVideoSettings previewed;

        /// <summary>
        /// An int track of the contract is the stage's single-bit key, the bit VideoBas's
        /// GetDynamicMask gives the controller.
        /// </summary>
        private static uint Key(int track)
        {
            return 1u << track;
        }

        /// <summary>
        /// A file that doesn't exist as given is taken by its name from the video path.
        /// </summary>
        private static string Locate(string file)
        {
            return File.Exists(file) ? file : Path.Combine(Settings.Path, Path.GetFileName(file));
        }

        #region Stage
        public static void StageInit()
        {
            stage = new Stage();
            Apply(GetSettings());
        }

        /// <summary>
        /// Places the stage and applies border and stage settings.
        /// </summary>
        private static void Apply(RealTimeVideoSettings setting)
        {
            StageSetScreen(setting.Montitor, setting.windowed, IntPtr.Zero);
            stage.ShowBorder(setting.showBorder);
            stage.StageSettings(setting.rotation, setting.screwX, setting.screwY, setting.width, setting.height, setting.shiftX, setting.shiftY);
        }

        public static void StageShow()
        {
            stage.Show();
        }

        public static void StageHide()
        {
            stage.Hide();
        }

        public static bool StageGetViewState()
        {
            return stage.IsVisible;
        }

        public static bool StageIsInitialized()
        {
            return stage != null;
        }

        /// <summary>
        /// Closes the host and shuts down once the reply to this call has gone.
        /// </summary>
        public static void StageExit()
        {
            stage.Dispatcher.BeginInvoke(new Action(() =>
            {
                serviceHost.Close();
                Application.Current.Shutdown();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Windowed, the stage is a bordered window at the stored position and size; else it
        /// covers the whole screen without a border.
        /// </summary>
        public static void StageSetScreen(int screen, bool windowed, IntPtr parent)
        {
            // Taken before moving: the stage's own handlers store its position and size as it moves.
            System.Drawing.Rectangle place = windowed
                ? new System.Drawing.Rectangle(Settings.WinPosX, Settings.WinPosY, Settings.WinSizeX, Settings.WinSizeY)
                : System.Windows.Forms.Screen.AllScreens[screen].Bounds;
            stage.WindowState = WindowState.Normal;
            stage.WindowStyle = windowed ? WindowStyle.SingleBorderWindow : WindowStyle.None;
            stage.ResizeMode = windowed ? ResizeMode.CanResize : ResizeMode.NoResize;
            stage.Left = place.Left;
            stage.Top = place.Top;
            stage.Width = place.Width;
            stage.Height = place.Height;
        }

        public static string StageGetScreens()
        {
            return string.Concat(System.Windows.Forms.Screen.AllScreens.Select(s => s.DeviceName));
        }

        public static double StageGetAspectRatio()
        {
            return stage.GetAspectRatio();
        }

        public static void StageClear()
        {
            stage.Clear();
        }

        public static void StagePause()
        {
            stage.Pause();
        }

        public static void StageResume()
        {
            stage.Resume();
        }

        public static void StageStop()
        {
            stage.Stop();
        }

        public static void ShowBorder(bool enabled)
        {
            Settings.ShowBorder = enabled;
            stage.ShowBorder(enabled);
        }

        public static void SetStageSettings(double rotate, double screwX, double screwY, double scaleX, double scaleY, double transformX, double transformY)
        {
            stage.StageSettings(rotate, screwX, screwY, scaleX, scaleY, transformX, transformY);
        }
        #endregion

        #region Clips
        public static void StageLoadVideo(int track, string file, Guid id)
        {
            stage.LoadVideo(Key(track), Locate(file), id);
        }

        public static int StageReLoadVideo(int track, Guid id, string file)
        {
            return stage.ReLoadVideo(Key(track), id, Locate(file));
        }

        public static void StageVideoDragDrop(int track, Guid id, int newtrack)
        {
            if (stage.CheckDragVideo(Key(track), Key(newtrack)))
                stage.DragVideo(Key(track), id, Key(newtrack));
        }

        public static void StageAddLaserKey(int track, Guid id)
        {
            stage.AddLaserKey(Key(track), id);
        }

        public static bool StagePlayVideo(int track, Guid id, double pos)
        {
            return stage.PlayVideo(Key(track), id, pos);
        }

        public static void StageStopVideo(int track, Guid id)
        {
            stage.StopVideo(Key(track), id);
        }

        public static void StageCheckTime(int track, Guid id, uint posMS, int diffMS)
        {
            stage.CheckTime(Key(track), id, posMS, diffMS);
        }

        public static void StageSetVideoPos(int track, Guid id, double posMS)
        {
            stage.SetPos(Key(track), id, posMS);
        }

        public static void StageSetVideoPos(int track, Guid id, int frame)
        {
            stage.SetPos(Key(track), id, frame);
        }

        public static void StageSetVideoPos2(int track, Guid id, double posPerc)
        {
            stage.SetPosPerc(Key(track), id, posPerc);
        }

        public static double StageGetVideoPos(int track, Guid id)
        {
            return stage.GetPos(Key(track), id);
        }

        public static int StageGetVideoLength(int track, Guid id)
        {
            return (int)stage.GetLength(Key(track), id);
        }

        public static int StageGetVideoFrameCount(int track, Guid id)
        {
            return stage.GetFrameCount(Key(track), id);
        }

        public static void StageUnloadVideo(int track, Guid id)
        {
            stage.UnloadVideo(Key(track), id);
        }

        public static byte[] GetThumpnail(int track, Guid guid, double pos, int height)
        {
            return stage.GetThumbnail(Key(track), guid, pos, height);
        }

        /// <summary>
        /// The array index is the track; events are added by type: 0 a media file, 1 a colour
        /// overlay, 2 a laser key.
        /// </summary>
        public static void SetupTracks(TrackInformation[] tracks)
        {
            for (int track = 0; track < tracks.Length; track++)
            {
                foreach (EventInformation e in tracks[track].events)
                {
                    switch (e.EventType)
                    {
                        case 0:
                            StageLoadVideo(track, e.eventData, e.id);
                            break;
                        case 1:
                            stage.AddColorOverlay(Key(track), e.id);
                            break;
                        case 2:
                            StageAddLaserKey(track, e.id);
                            break;
                    }
                }
            }
        }
        #endregion

        #region Effects
        /// <summary>
        /// Sets a property on the tracks of the mask and flags it, so that ResetVideoProps undoes
        /// it when the next clip plays.
        /// </summary>
        private static void SetTracks(uint trackMask, Event affected, Action<Track> set)
        {
            foreach (Track track in stage.GetVideos(trackMask))
            {
                set(track);
                track.transformData.affectedByEvent |= affected;
            }
        }

        /// <summary>
        /// Changes the layout of the tracks of the mask; a laser key stays on the laser.
        /// </summary>
        private static void TransformTracks(uint trackMask, Action<TransformData> set)
        {
            foreach (Track track in stage.GetVideosWithoutKeying(trackMask))
            {
                set(track.transformData);
                track.transformData.affectedByEvent |= Event.Matrix;
                track.RenderTransform = new MatrixTransform(track.transformData.MakeMatrix());
            }
        }

        public static void StageVideoAlpha(uint trackMask, double alpha)
        {
            SetTracks(trackMask, Event.Alpha, t => t.Opacity = alpha);
        }

        public static void StageInvertKeying(uint trackMask, bool invert)
        {
            stage.InvertKeying(trackMask, invert);
        }

        public static void StageVideoVolume(uint trackMask, double volume)
        {
            SetTracks(trackMask, Event.Volume, t => t.Volume = volume);
        }

        /// <summary>
        /// The controller sends 0 left, 0.5 centre, 1 right; the track takes -1 to 1.
        /// </summary>
        public static void StageVideoBalance(uint trackMask, double volume)
        {
            SetTracks(trackMask, Event.Balance, t => t.Balance = 2 * volume - 1);
        }

        public static void StageVideoSpeed(uint trackMask, double speed)
        {
            SetTracks(trackMask, Event.Speed, t => t.SpeedRatio = speed);
        }

        public static void StageVideoBlur(uint trackMask, double blur)
        {
            SetTracks(trackMask, Event.Blur, t => t.Effect = new BlurEffect { Radius = blur });
        }

        /// <summary>
        /// The angle is in turns.
        /// </summary>
        public static void StageVideoRotation(uint trackMask, double angle)
        {
            TransformTracks(trackMask, d => d.rot = angle);
        }

        /// <summary>
        /// TransformData has no pivot, and the controller's pivot calls send nothing.
        /// </summary>
        public static void StageVideoPivotX(uint trackMask, double pivotX)
        {
        }

        public static void StageVideoPivotY(uint trackMask, double pivotY)
        {
        }

        /// <summary>
        /// X is a fraction of the stage's width.
        /// </summary>
        public static void StageVideoX(uint trackMask, double X)
        {
            TransformTracks(trackMask, d => d.x = X * stage.canvas.ActualWidth);
        }

        /// <summary>
        /// Y is a fraction of the stage's height.
        /// </summary>
        public static void StageVideoY(uint trackMask, double Y)
        {
            TransformTracks(trackMask, d => d.y = Y * stage.canvas.ActualHeight);
        }

        /// <summary>
        /// The width is a scale factor.
        /// </summary>
        public static void StageVideoWidth(uint trackMask, double width)
        {
            TransformTracks(trackMask, d => d.width = width);
        }

        public static void StageVideoHeight(uint trackMask, double height)
        {
            TransformTracks(trackMask, d => d.height = height);
        }
        #endregion

        #region Laser key
        public static void StageSetKeyingBuffer(LaserPoint[] p)
        {
            stage.SetKeyingBuffer(p);
        }

        /// <summary>
        /// The points come packed 12 bytes each in LaserPoint's field order: int x, int y and
        /// bytes r, g, b, bl.
        /// </summary>
        public static void UpdateBuffer(byte[] Laserpointbuffer)
        {
            LaserPoint[] p = new LaserPoint[Laserpointbuffer.Length / 12];
            for (int i = 0; i < p.Length; i++)
            {
                int o = i * 12;
                p[i] = new LaserPoint
                {
                    x = BitConverter.ToInt32(Laserpointbuffer, o),
                    y = BitConverter.ToInt32(Laserpointbuffer, o + 4),
                    r = Laserpointbuffer[o + 8],
                    g = Laserpointbuffer[o + 9],
                    b = Laserpointbuffer[o + 10],
                    bl = Laserpointbuffer[o + 11]
                };
            }
            stage.SetKeyingBuffer(p);
        }
        #endregion

        #region Settings
        public static RealTimeVideoSettings GetSettings()
        {
            return new RealTimeVideoSettings
            {
                Montitor = Settings.MonitorNumber,
                width = Settings.VideoWidth,
                height = Settings.VideoHeight,
                shiftX = Settings.VideoShiftX,
                shiftY = Settings.VideoShiftY,
                windowed = Settings.Windowed,
                showBorder = Settings.ShowBorder,
                rotation = Settings.VideoRotation,
                screwX = Settings.VideoScrewX,
                screwY = Settings.VideoScrewY,
                audioMode = Settings.AudioMode,
                loadInRam = Settings.LoadInRam
            };
        }

        /// <summary>
        /// Applies the settings to the stage without storing them.
        /// </summary>
        public static void PreviewSettings(RealTimeVideoSettings setting)
        {
            previewed = setting;
            Apply(setting);
        }

        /// <summary>
        /// Stores the last previewed settings.
        /// </summary>
        public static void CommitSettings()
        {
            if (previewed == null) return;
            Settings.MonitorNumber = previewed.Montitor;
            Settings.VideoWidth = previewed.width;
            Settings.VideoHeight = previewed.height;
            Settings.VideoShiftX = previewed.shiftX;
            Settings.VideoShiftY = previewed.shiftY;
            Settings.Windowed = previewed.windowed;
            Settings.ShowBorder = previewed.showBorder;
            Settings.VideoRotation = previewed.rotation;
            Settings.VideoScrewX = previewed.screwX;
            Settings.VideoScrewY = previewed.screwY;
            Settings.AudioMode = previewed.audioMode;
            Settings.LoadInRam = previewed.loadInRam;
        }

        public static void StageReloadConfig()
        {
            Settings.Init();
            Apply(GetSettings());
        }

        public static void SetFriendlyName(string newName)
        {
            Settings.FriendlyName = newName;
            stage.Title = newName;
        }
        #endregion
    }
}
