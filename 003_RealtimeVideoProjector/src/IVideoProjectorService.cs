/*
 * Declares the WCF operations a remote client calls on the projector: uploading video data,
 * browsing drives and folders, choosing screens and window mode, showing or hiding the stage, and
 * loading, seeking, playing and transforming media on numbered tracks. Most item operations pair
 * an int track with a Guid, matching how Track keys its items by Guid. The appearance setters take
 * a uint trackMask instead of a single track. Settings travel as RealTimeVideoSettings through
 * GetSettings and PreviewSettings, while CommitSettings takes no argument.
 */
using System;
using System.ServiceModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using System.Windows.Threading;

using WinControl = System.Windows.Controls;

using System.Net.Sockets;
using System.Net.Configuration;
using System.CodeDom;
using System.Runtime.InteropServices;
using System.ServiceModel.Channels;

namespace RealtimeVideoProjector
{
    /// <summary>
    /// The Namespace becomes the XML namespace of every message in this contract, so clients must
    /// be built against the same value; changing it breaks existing clients.
    /// </summary>
    [ServiceContract(Namespace = "http://JallerelServices")]
    public interface IVideoProjectorService
    {    
        /// <summary>
        /// Create, Attach and Finish carry no transfer handle; the videoName string is the only
        /// value linking the data chunks of one upload, and each call answers with an int.
        /// </summary>
        [OperationContract]
        int CreateVideoPackage(string videoName);
        [OperationContract]
        int AttachDataPackage(string videoName, byte[] data);
        [OperationContract]
        int FinishVideoPackage(string videoName);
        [OperationContract]
        bool CheckFile( string checkFile, DateTime t);
        [OperationContract]
        void SetVideoPath(string path);
        [OperationContract]
        string[] GetDrives();
        [OperationContract]
        string[] GetFolder(string path);
        


        [OperationContract]
        ScreenInformation[] GetScreens();
        [OperationContract]
        void SetScreen(ScreenInformation screen);
        [OperationContract]
        void SetScreenMode(bool fullscreen);

        [OperationContract]
        void StageReloadConfig();
        [OperationContract]
        double StageGetAspectRatio();
        [OperationContract]
        void StageShow();
        [OperationContract]
        void StageHide();
        [OperationContract]
        bool StageGetViewState();
        [OperationContract]
        bool StageIsInitialized();
        [OperationContract]
        void StageExit();


        [OperationContract]
        string StageGetScreens();
        [OperationContract]
        void StageSetScreen(int screen, bool windowed);


        /// <summary>
        /// Parameter order differs between the load calls: StageLoadVideo takes the file before the
        /// Guid, StageReLoadVideo takes the Guid before the file.
        /// </summary>
        [OperationContract]
        void StageLoadVideo(int track, string file,Guid gu);

        [OperationContract]
        void StageReLoadVideo(int track, Guid id, string file);

        /// <summary>
        /// newtrack names the destination track; the Guid stays the item's identity, as
        /// Track.MoveItemTo reuses the same id on the target track.
        /// </summary>
        [OperationContract]
        void StageVideoDragDrop(int track, Guid id, int newtrack);

        [OperationContract]
        void StageAddLaserKey(int track,  Guid gu);

        [OperationContract]
        bool StagePlayVideo(int track, Guid id, double pos);
        [OperationContract]
        void StageStopVideo(int track, Guid id);
        /// <summary>
        /// The position arrives as uint milliseconds plus an int tolerance, the same shape as
        /// Track.CheckTime.
        /// </summary>
        [OperationContract]
        void StageCheckTime(int track, Guid id,uint posMS,int diffMS);
        /// <summary>
        /// Three ways to seek, matching Track's SetPos overloads and SetPosPerc: milliseconds here,
        /// a frame number in StageSetVideoFrame, and posPerc in StageSetVideoPos2.
        /// </summary>
        [OperationContract]
        void StageSetVideoPos(int track, Guid id,double posMS);
        [OperationContract]
        void StageSetVideoFrame(int track, Guid id, int frame);
        [OperationContract]
        void StageSetVideoPos2(int track, Guid id, double posPerc);
        [OperationContract]
        double StageGetVideoPos(int track, Guid id);
        [OperationContract]
        int StageGetVideoLength(int track, Guid id);
        [OperationContract]
        void StageUnloadVideo(int track, Guid id);

        /// <summary>
        /// These setters take a uint trackMask instead of an int track and carry no Guid, so they
        /// address tracks rather than single items.
        /// </summary>
        [OperationContract]
        void StageVideoAlpha(uint trackMask, double alpha);
        [OperationContract]
        void StageInvertKeying(uint trackMask, bool invert);
        [OperationContract]
        void StageVideoVolume(uint trackMask, double volume);
        [OperationContract]
        void StageVideoBalance(uint trackMask, double volume);
        [OperationContract]
        void StageVideoSpeed(uint trackMask, double speed);
        [OperationContract]
        void StageVideoBlur(uint trackMask, double blur);
        [OperationContract]
        void StageVideoRotation(uint trackMask, double angle);
        [OperationContract]
        void StageVideoPivotX(uint trackMask, double pivotX);
        [OperationContract]
        void StageVideoPivotY(uint trackMask, double pivotY);
        [OperationContract]
        void StageVideoX(uint trackMask, double X);
        [OperationContract]
        void StageVideoY(uint trackMask, double Y);
        [OperationContract]
        void StageVideoWidth(uint trackMask, double width);
        [OperationContract]
        void StageVideoHeight(uint trackMask, double height);
        [OperationContract]
        void StageResume();
        [OperationContract]
        void StageStop();

        [OperationContract]
        void ShowBorder(bool enabled);

        /// <summary>
        /// Seven positional doubles; WCF binds them by parameter name in the message, but C#
        /// callers pass them by position, so the order rotate, screwX, screwY, scaleX, scaleY,
        /// transformX, transformY must be kept.
        /// </summary>
        [OperationContract]
        void SetStageSettings(double rotate,double screwX,double screwY,double scaleX,double scaleY,double transformX,double transformY);
        

        [OperationContract]
        bool GetViewState();

        [OperationContract]
        void SetupTracks(TrackInformation[] tracks);

        [OperationContract]
        void StagePause();
        /// <summary>
        /// Laser point data comes in two shapes: UpdateBuffer takes raw bytes, StageSetKeyingBuffer
        /// a LaserPoint array.
        /// </summary>
        [OperationContract]
        void UpdateBuffer(byte[] Laserpointbuffer);
        [OperationContract]
        RealTimeVideoSettings GetSettings();

        [OperationContract]
        void CommitSettings();
        [OperationContract]
        void PreviewSettings(RealTimeVideoSettings setting);
        [OperationContract]
        void SetFriendlyName(string newName);
        [OperationContract]
        int StageGetVideoFrameCount(int track, Guid id);
        [OperationContract]
        void StageSetKeyingBuffer(LaserPoint[] p);

        /// <summary>
        /// Thumbnails cross the wire as a byte array; Track.GetThumbnail itself produces a
        /// System.Drawing.Image.
        /// </summary>
        [OperationContract]
        byte[] GetThumpnail(int track, Guid guid,double pos,int height);
        [OperationContract]
        void StageClear();

        /// <summary>
        /// Takes no arguments and returns bool, so a client can call it only to see whether the
        /// channel answers.
        /// </summary>
        [OperationContract]
        bool Ping();
        
            
    }

}
