/*
 * Exposes the projector's operations as one service object. It offers a three-call upload that
 * writes a file into the video folder, a few calls answered here from the file system, the screen
 * list and the registry-backed Settings, and many Stage and display calls that pass their
 * arguments unchanged to Base. An upload is begun with CreateVideoPackage, fed by any number of
 * AttachDataPackage calls, and ended by FinishVideoPackage, all keyed by the same video name. Open
 * upload streams live in a static dictionary, so they are shared by every instance and survive
 * between calls. The int results of the upload calls are always 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RealtimeVideoProjector
{
    public class RealtimeVideoProjectorService : IVideoProjectorService
    {
        /// <summary>
        /// The files being uploaded, by video name; they stay open across calls.
        /// </summary>
        private static readonly Dictionary<string, FileStream> uploads = new Dictionary<string, FileStream>();

        /// <summary>
        /// FileMode.Create truncates an existing file of the same name, and the name is resolved
        /// against Settings.Path as it stands at this call.
        /// </summary>
        public int CreateVideoPackage(string videoName)
        {
            uploads[videoName] = new FileStream(Path.Combine(Settings.Path, videoName), FileMode.Create);
            return 0;
        }

        /// <summary>
        /// Chunks are appended in call order; a name without a prior CreateVideoPackage makes the
        /// dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public int AttachDataPackage(string videoName, byte[] data)
        {
            uploads[videoName].Write(data, 0, data.Length);
            return 0;
        }

        /// <summary>
        /// Closing writes out the buffered data; after removal, the same name can start a new
        /// upload, and a second Finish for it throws KeyNotFoundException.
        /// </summary>
        public int FinishVideoPackage(string videoName)
        {
            uploads[videoName].Close();
            uploads.Remove(videoName);
            return 0;
        }

        public void StageReloadConfig()
        {
            Base.StageReloadConfig();
        }

        public double StageGetAspectRatio()
        {
            return (Base.StageGetAspectRatio());
        }

        public void StageShow()
        {
            Base.StageShow();
        }
        public void StageHide()
        {
            Base.StageHide();
        }
        public bool StageGetViewState()
        {
            return (Base.StageGetViewState());
        }

        public bool StageIsInitialized()
        {
            return (Base.StageIsInitialized());
        }

        public void StageExit()
        {
            Base.StageExit();
        }


        public string StageGetScreens()
        {
            return (Base.StageGetScreens());
        }

        /// <summary>
        /// Passes IntPtr.Zero as the third argument to Base.StageSetScreen, as SetScreen and
        /// SetScreenMode also do.
        /// </summary>
        public void StageSetScreen(int screen, bool windowed)
        {
            Base.StageSetScreen(screen, windowed, IntPtr.Zero);
        }

        public void StageLoadVideo(int track, string file, Guid id)
        {
            Base.StageLoadVideo(track, file, id);
        }

        public void StageReLoadVideo(int track, Guid id, string file)
        {
            Base.StageReLoadVideo(track, id, file);
        }

        public void StageVideoDragDrop(int track, Guid id, int newtrack)
        {
            Base.StageVideoDragDrop(track, id, newtrack);
        }

        public void StageAddLaserKey(int track, Guid id)
        {
            Base.StageAddLaserKey(track, id);
        }

        public bool StagePlayVideo(int track, Guid id, double pos)
        {
            return Base.StagePlayVideo(track, id, pos);
        }

        public void StageStopVideo(int track, Guid id)
        {
            Base.StageStopVideo(track, id);
        }

        public void StageCheckTime(int track, Guid id, uint posMS, int diffMS)
        {
            Base.StageCheckTime(track, id, posMS, diffMS);
        }

        public void StageSetVideoPos(int track, Guid id, double posMS)
        {
            Base.StageSetVideoPos(track, id, posMS);
        }

        public void StageSetVideoPos2(int track, Guid id, double posPerc)
        {
            Base.StageSetVideoPos2(track, id, posPerc);
        }

        public void StageSetVideoFrame(int track, Guid id, int frame)
        {
            Base.StageSetVideoPos(track, id, frame);
        }

        public double StageGetVideoPos(int track, Guid id)
        {
            return (Base.StageGetVideoPos(track, id));
        }

        public int StageGetVideoLength(int track, Guid id)
        {
            return (Base.StageGetVideoLength(track, id));
        }

        public int StageGetVideoFrameCount(int track, Guid id)
        {
            return (Base.StageGetVideoFrameCount(track, id));
        }

        public void StageUnloadVideo(int track, Guid id)
        {
            Base.StageUnloadVideo(track, id);
        }

        /// <summary>
        /// The Stage calls from here to StageVideoHeight take a uint track mask rather than a
        /// single track number and forward it together with the value unchanged.
        /// </summary>
        public void StageVideoAlpha(uint trackMask, double alpha)
        {
            Base.StageVideoAlpha(trackMask, alpha);
        }

        public void StageInvertKeying(uint trackMask, bool invert)
        {
            Base.StageInvertKeying(trackMask, invert);
        }

        public void StageVideoVolume(uint trackMask, double volume)
        {
            Base.StageVideoVolume(trackMask,  volume);
        }

        public void StageVideoBalance(uint trackMask, double volume)
        {
            Base.StageVideoBalance(trackMask, volume);
        }

        public void StageVideoSpeed(uint trackMask, double speed)
        {
            Base.StageVideoSpeed(trackMask, speed);
        }

        public void StageVideoBlur(uint trackMask, double blur)
        {
            Base.StageVideoBlur(trackMask, blur);
        }

        public void StageVideoRotation(uint trackMask, double angle)
        {
            Base.StageVideoRotation(trackMask, angle);
        }

        public void StageVideoPivotX(uint trackMask, double pivotX)
        {
            Base.StageVideoPivotX(trackMask, pivotX);
        }

        public void StageVideoPivotY(uint trackMask, double pivotY)
        {
            Base.StageVideoPivotY(trackMask, pivotY);
        }

        public void StageVideoX(uint trackMask, double X)
        {
            Base.StageVideoX(trackMask, X);
        }
        public void StageVideoY(uint trackMask, double Y)
        {
            Base.StageVideoY(trackMask, Y);
        }
        public void StageVideoWidth(uint trackMask, double width)
        {
            Base.StageVideoWidth(trackMask, width);
        }
        public void StageVideoHeight(uint trackMask, double height)
        {
            Base.StageVideoHeight(trackMask, height);
        }

        public void StageResume()
        {
            Base.StageResume();
        }

        public void StageStop()
        {
            Base.StageStop();
        }

        public void StagePause()
        {
            Base.StagePause();
        }

        public void ShowBorder(bool enabled)
        {
            Base.ShowBorder(enabled);
        }

        public void SetStageSettings(double rotate, double screwX, double screwY, double scaleX,
                                 double scaleY, double transformX, double transformY)
        {
            Base.SetStageSettings(rotate, screwX, screwY, scaleX, scaleY, transformX, transformY);
        }

        /// <summary>
        /// Gives the same result as StageGetViewState.
        /// </summary>
        public bool GetViewState()
        {
            return Base.StageGetViewState();
        }

        public void SetupTracks(TrackInformation[] tracks)
        {
            Base.SetupTracks(tracks);
        }

        public void UpdateBuffer(byte[] Laserpointbuffer)
        {
            Base.UpdateBuffer(Laserpointbuffer);
        }

        /// <summary>
        /// Changes the folder that later uploads write to and CheckFile looks in; the setter
        /// persists it in the registry at once.
        /// </summary>
        public void SetVideoPath(string path)
        {
            Settings.Path = path;
        }

        /// <summary>
        /// Returns each drive's root directory name, such as C:\, in the order DriveInfo.GetDrives
        /// lists the drives.
        /// </summary>
        public string[] GetDrives()
        {
            DriveInfo[] drives=DriveInfo.GetDrives();
            string[] ret=new string[drives.Length];
            for (int i = 0; i < drives.Length; i++)
            {
                ret[i] = drives[i].RootDirectory.Name;
            }
            return ret;
        }

        /// <summary>
        /// Returns the paths of the immediate subdirectories only; a missing path makes
        /// Directory.GetDirectories throw.
        /// </summary>
        public string[] GetFolder(string path)
        {
            return (Directory.GetDirectories(path));
        }

        /// <summary>
        /// True only when the file exists in the video folder and was last written before t: a file
        /// written an hour ago checked against now gives true, and a missing file gives false.
        /// </summary>
        public bool CheckFile(string checkFile, DateTime t)
        {
            checkFile = Path.Combine(Settings.Path, checkFile);
            if (File.Exists(checkFile))
            {
                FileInfo fi = new FileInfo(checkFile);
                return (fi.LastWriteTime < t);
            }
            else
                return false;
        }

        /// <summary>
        /// Indices follow the order of Screen.AllScreens. A screen is primary when its device name
        /// equals the primary screen's, and selected when its index equals Settings.MonitorNumber.
        /// </summary>
        public ScreenInformation[] GetScreens()
        {
            ScreenInformation[] retVal =new ScreenInformation[System.Windows.Forms.Screen.AllScreens.Count()];
            for (int i = 0; i < System.Windows.Forms.Screen.AllScreens.Count(); i++)
            {
                retVal[i] = new ScreenInformation();
                retVal[i].index = i;
                retVal[i].deviceName = System.Windows.Forms.Screen.AllScreens[i].DeviceName;
                retVal[i].x = System.Windows.Forms.Screen.AllScreens[i].Bounds.X;
                retVal[i].y = System.Windows.Forms.Screen.AllScreens[i].Bounds.Y;
                retVal[i].width = System.Windows.Forms.Screen.AllScreens[i].Bounds.Width;
                retVal[i].height = System.Windows.Forms.Screen.AllScreens[i].Bounds.Height;
                retVal[i].primary = (System.Windows.Forms.Screen.AllScreens[i].DeviceName == System.Windows.Forms.Screen.PrimaryScreen.DeviceName);
                retVal[i].selected = Settings.MonitorNumber == i;
            }
            return retVal;
        }

        /// <summary>
        /// Stores the chosen index first, then reapplies the screen with the stored windowed flag,
        /// so the choice also holds after a restart.
        /// </summary>
        public void SetScreen(ScreenInformation screen)
        {
            Settings.MonitorNumber = screen.index;
            Base.StageSetScreen(Settings.MonitorNumber, Settings.Windowed, IntPtr.Zero);
        }
        /// <summary>
        /// fullscreen is stored inverted as Windowed, then the screen is reapplied with the stored
        /// monitor index.
        /// </summary>
        public void SetScreenMode(bool fullscreen)
        {
            Settings.Windowed = !fullscreen;
            Base.StageSetScreen(Settings.MonitorNumber, Settings.Windowed, IntPtr.Zero);
        }

        public RealTimeVideoSettings GetSettings()
        {
            return(Base.GetSettings());
        }

        public void CommitSettings()
        {
            Base.CommitSettings();
        }

        public void PreviewSettings(RealTimeVideoSettings setting)
        {
            Base.PreviewSettings(setting);
        }
        public void SetFriendlyName(string newName)
        {
            Base.SetFriendlyName(newName);
        }


        public void StageSetKeyingBuffer(LaserPoint[] p)
        {
            Base.StageSetKeyingBuffer(p);
        }

        public byte[] GetThumpnail(int track, Guid guid, double pos, int height)
        {
            return Base.GetThumpnail(track, guid, pos, height);
        }

        public void StageClear()
        {
            Base.StageClear();
        }

        /// <summary>
        /// Does nothing but return true.
        /// </summary>
        public bool Ping()
        {
            return true;
        }

    }
}
