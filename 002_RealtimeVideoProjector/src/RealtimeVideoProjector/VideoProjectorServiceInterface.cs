/*
 * Declares the remote control surface of a video projector as a WCF service contract, together
 * with two serializable data types. Clients use it to upload video data in pieces, browse the
 * host's drives and folders, and drive a playback stage. Per-video calls name their target by a
 * track number plus a Guid, while the appearance and audio calls take a uint track mask, so one
 * call can reach several tracks.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace RealtimeVideoProjector
{
    
    /// <summary>
    /// DataContract works on this non-public class too, and only members marked DataMember are
    /// serialized.
    /// </summary>
    [DataContract]
    class VideoThumbnail
    {
        [DataMember]
        public int width;
        [DataMember]
        public int height;
        /// <summary>
        /// The backing field has no DataMember, so the array crosses the wire once, under the
        /// property name Image.
        /// </summary>
        byte[] image;
        [DataMember]
        public byte[] Image
        {
            get { return image; }
            set { image = value; }
        }
    }
    /// <summary>
    /// The colour members are bytes, so each holds 0 to 255, and wider values must be narrowed
    /// before assignment.
    /// </summary>
    [DataContract]
    public class LaserPoint
    {
        [DataMember]
        public int x;
        [DataMember]
        public int y;
        [DataMember]
        public byte r;
        [DataMember]
        public byte g;
        [DataMember]
        public byte b;
        [DataMember]
        public byte bl;
        
    }
    /// <summary>
    /// Namespace sets the XML namespace of the contract's messages, so client proxies must use the
    /// same string or their calls will not match these operations.
    /// </summary>
    [ServiceContract(Namespace = "http://JallerelServices")]
    public interface IVideoProjectorService
    {
        #region Service functions (not related to video play etc...)
        [OperationContract]
        int CreateVideoPackage(string videoName);
        /// <summary>
        /// Each call's byte array travels in one message and counts against the binding's message
        /// size quota, so large files must be split across several calls.
        /// </summary>
        [OperationContract]
        int AttachDataPackage(string videoName, byte[] data);
        [OperationContract]
        int FinishVideoPackage(string videoName);
        [OperationContract]
        bool CheckFile(string checkFile, DateTime t);
        [OperationContract]
        void SetVideoPath(string path);
        [OperationContract]
        string[] GetDrives();
        [OperationContract]
        string[] GetFolder(string path);
        #endregion
        #region Stage related functions

        /// <summary>
        /// Every type in these signatures must be serializable by the data contract serializer, or
        /// the service fails to start.
        /// </summary>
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
        /// A single video is addressed by both track and Guid, so callers must keep the Guid they
        /// chose when loading and reuse it in later calls.
        /// </summary>
        [OperationContract]
        void StageLoadVideo(int track, string file, Guid gu);
        [OperationContract]
        void StageReLoadVideo(int track, Guid id, string file);
        [OperationContract]
        void StageVideoDragDrop(int track, Guid id, int newtrack);
        [OperationContract]
        void StageAddLaserKey(int track, Guid gu);
         [OperationContract]
        bool StagePlayVideo(int track, Guid id, double pos);
        [OperationContract]
        void StageStopVideo(int track, Guid id);
        [OperationContract]
        void StageCheckTime(int track, Guid id, uint posMS, int diffMS);
        [OperationContract]
        void StageSetVideoPos(int track, Guid id, double posMS);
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
        /// These mask-based setters take no Guid and apply one value to every track the mask
        /// selects.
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
        [OperationContract]
        void SetStageSettings(double rotate, double screwX, double screwY, double scaleX, double scaleY, double transformX, double transformY);
        [OperationContract]
        bool GetViewState();
        [OperationContract]
        void SetupTracks(TrackInformation[] tracks);
        [OperationContract]
        void StagePause();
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
        /// <summary>
        /// The whole LaserPoint array is sent in one message, so its size also falls under the
        /// binding's quota.
        /// </summary>
        [OperationContract]
        void StageSetKeyingBuffer(LaserPoint[] p);
        
        [OperationContract]
        byte[] GetThumpnail(int track, Guid guid,double pos,int height);
        [OperationContract]
        void StageClear();

        /// <summary>
        /// In WCF a faulted or unreachable channel raises an exception on the client rather than
        /// returning false, so a completed call is itself the liveness signal.
        /// </summary>
        [OperationContract]
        bool Ping();
        #endregion
    }
}
