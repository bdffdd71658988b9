/*
 * Shows one media item inside a WPF Image: a frame-indexed .rtv container whose frames are encoded
 * pictures, a single still picture, or a sound file. Setting VideoSource chooses the mode from the
 * path's extension and loads it. For .rtv, the frame table is read from the file header, and
 * ShowFrame decodes frames on demand whenever Frame or Position is set. The frames come either
 * from a copy of the whole file in unmanaged memory or from seeking in the open file. Sound plays
 * through a hidden MediaElement placed in musicPanel, and members that need its duration wait,
 * pumping UI messages, until its MediaOpened handler has run.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Threading;

namespace RealtimeVideoProjector
{
    class DynamicsVideo:Image
    {
        private string _videoSource;
        /// <summary>
        /// The .rtv file kept open in streaming mode; null when the frames are held in memory or
        /// nothing is loaded.
        /// </summary>
        Stream mystream;
        int framecount = 0;
        /// <summary>
        /// Holds the last requested frame even when it was out of range, and Position is computed
        /// from it.
        /// </summary>
        int currentframe = 0;
        float fps;
        double frameDur;
        /// <summary>
        /// Byte offset of each frame from the start of the .rtv file, as read from its header;
        /// frame p occupies the bytes from frames[p] up to frames[p + 1].
        /// </summary>
        long[] frames;
        /// <summary>
        /// Streaming-mode read buffer, sized to the largest gap between consecutive offsets so that
        /// any frame with a known end fits.
        /// </summary>
        byte[] copybuffer;
        byte[] memoryStream;
        /// <summary>
        /// handle owns the unmanaged block holding the whole .rtv file when LoadInRam is on, and
        /// data points at its start. Both are zero or null otherwise, which is how ShowFrame and
        /// GetThumbnail choose between memory and the open stream.
        /// </summary>
        IntPtr handle = new IntPtr();
        BitmapImage backbuffer = new BitmapImage();

        bool _hasVideo = false;
        bool _hasAudio = false;
        bool _hasStaticImage = false;
        unsafe byte* data = null;
        /// <summary>
        /// Used only to name the temporary sound file per track: track 3 writes tmp_3.wav under the
        /// application data folder.
        /// </summary>
        uint _trackinfo;
        int audioLenMS = 0;

        MediaElement musicPlayer = null;
        /// <summary>
        /// Set by musicPlayer_MediaOpened; musicDuration holds a real value only once this is true.
        /// </summary>
        bool musicReady = false;
        System.Drawing.Bitmap _staticThumbImage;
        TimeSpan musicDuration = new TimeSpan();
        /// <summary>
        /// Receives the hidden MediaElement, so it has to be assigned before a source with sound is
        /// set, because PrepareAudio adds the player to it.
        /// </summary>
        public System.Windows.Controls.Panel musicPanel;
        bool _soundPaused = false;

        public unsafe DynamicsVideo(uint TrackInfo)
        {
            _trackinfo = TrackInfo;
        }
        public string VideoSource
        {
            get { return _videoSource; }
            // Assigning loads the new source at once, so musicPanel and the Settings registry key
            // must be ready before this setter runs.
            set 
            {
                _videoSource = value;
                LoadVideo();
            }
        }

        /// <summary>
        /// Picks the mode by searching the lowercased path for an extension anywhere in it, so a
        /// folder named x.png also matches. .rtv is tested first, and a path matching none of the
        /// lists changes nothing.
        /// </summary>
        private unsafe void LoadVideo()
        {
            if (_videoSource.ToLower().Contains(".rtv"))
            {
                // Frees the frames of an earlier .rtv source before the new block or stream
                // replaces them.
                ReleaseFrames();
                if (Settings.LoadInRam)
                {
                    FileStream video = new FileStream(_videoSource, FileMode.Open);
                    byte[] framerate = new byte[4];
                    byte[] offset = new byte[8];

                    // The whole file, header and sound included, goes into one block, so the
                    // header offsets can be used unchanged as distances from data.
                    handle = Marshal.AllocHGlobal((int)video.Length);
                    data = (byte*)handle.ToPointer();

                    int cnt;
                    byte[] buffer = new byte[65535];
                    IntPtr ip = handle;
                    // Copies in 65535-byte chunks, advancing ip by each count read, until Read
                    // returns 0 at the end of the file.
                    while ((cnt = video.Read(buffer, 0, 65535)) > 0)
                    {
                        Marshal.Copy(buffer, 0, ip, cnt);
                        ip = ip + cnt;
                    }

                    // The copy loop left the stream at the end. Rewind to parse the header: a
                    // 4-byte float frame rate, a 4-byte frame count, one 8-byte offset per frame,
                    // then the 8-byte offset of the sound data.
                    video.Seek(0, SeekOrigin.Begin); 
                    video.Read(framerate, 0, 4);
                    fps = BitConverter.ToSingle(framerate, 0);
                    video.Read(framerate, 0, 4);
                    framecount = BitConverter.ToInt32(framerate, 0);
                    frames = new long[framecount];

                    for (int i = 0; i < framecount; i++)
                    {
                        video.Read(offset, 0, 8);
                        frames[i] = (long)BitConverter.ToUInt64(offset, 0);
                    }
                    video.Read(offset, 0, 8);
                    long AudioOffset = (long)BitConverter.ToUInt64(offset, 0);
                    // An offset of 0 means the file carries no sound; otherwise everything from
                    // that offset to the end of the file is written out as a WAV file and opened
                    // by PrepareAudio.
                    if (AudioOffset != 0)
                    {
                        _hasAudio = true;
                        video.Seek(AudioOffset, SeekOrigin.Begin);
                        string wavFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "tmp_" + _trackinfo + ".wav");
                        FileStream fs = File.Open(wavFile, FileMode.Create);
                        byte[] buff = new byte[1024];
                        int cntff;
                        while ((cntff = video.Read(buff, 0, 1024)) > 0)
                        {
                            fs.Write(buff, 0, cntff);
                        }
                        fs.Flush();
                        fs.Close();
                        PrepareAudio(wavFile);
                    }
                    else
                        _hasAudio = false;

                    video.Close();
                    _hasVideo = true;
                    // Shows frame 0 straight away; _hasVideo was set just before because ShowFrame
                    // draws nothing without it. The streaming branch shows no frame until Frame or
                    // Position is set.
                    ShowFrame(0);
                }
                else
                {
                    // Streaming mode keeps the file open for ShowFrame and GetThumbnail to seek
                    // in, until ReleaseFrames closes it.
                    mystream = new FileStream(_videoSource, FileMode.Open);
                    byte[] framerate = new byte[4];
                    byte[] offset = new byte[8];

                    mystream.Read(framerate, 0, 4);
                    fps = BitConverter.ToSingle(framerate, 0);
                    mystream.Read(framerate, 0, 4);
                    framecount = BitConverter.ToInt32(framerate, 0);
                    frames = new long[framecount];

                    long maxsize = 0;
                    for (int i = 0; i < framecount; i++)
                    {
                        mystream.Read(offset, 0, 8);
                        frames[i] = (long)BitConverter.ToUInt64(offset, 0);
                    }
                    // Finds the largest frame size: offsets 100, 2300 and 4100 give gaps of 2200
                    // and 1800, so copybuffer gets 2200 bytes. Spare slots of 0 give negative gaps
                    // and are ignored, and with fewer than two offsets the buffer is empty.
                    for(int i=1;i<frames.Count();i++)
                    {
                        if (frames[i] - frames[i - 1] > maxsize)
                            maxsize = frames[i] - frames[i - 1];
                    }
                    copybuffer = new byte[maxsize];
                }
                _hasVideo = true;
                // Frame duration in milliseconds: 25 fps gives 40 ms, so a Position of 1000 ms
                // maps to frame 25.
                frameDur = 1000.0 / fps;
            }
            else if (_videoSource.ToLower().Contains(".jpg") || _videoSource.ToLower().Contains(".jpeg") || _videoSource.ToLower().Contains(".bmp") || _videoSource.ToLower().Contains(".png"))
            {
                _hasVideo = false;
                _hasAudio = false;
                backbuffer = new BitmapImage();
                backbuffer.BeginInit();
                // OnLoad decodes the whole picture during EndInit, so the image no longer reads
                // from the file afterwards.
                backbuffer.CacheOption = BitmapCacheOption.OnLoad;
                backbuffer.UriSource = new Uri(_videoSource, UriKind.Absolute);
                backbuffer.EndInit();
                this.Source = backbuffer;


                // A 100-pixel-high copy is kept for GetThumbnail: a 1920 by 1080 picture gives a
                // ratio of about 1.78 and a 177 by 100 thumbnail.
                System.Drawing.Bitmap b = new System.Drawing.Bitmap(_videoSource);
                double ratio = (double)b.Width / b.Height;
                _staticThumbImage = new System.Drawing.Bitmap(b, (int)(100 * ratio), 100);
                b.Dispose();
                _hasStaticImage = true;
            }
            else if (_videoSource.ToLower().Contains(".wav") || _videoSource.ToLower().Contains(".mp3") || _videoSource.ToLower().Contains(".wma"))
            {
                _hasVideo = false; _hasStaticImage = false;
                // Sound-only sources keep the Image invisible through its opacity.
                this.Opacity = 0;
                _hasAudio = true;
                PrepareAudio( VideoSource);
            }
        }


        /// <summary>
        /// Starts playback at volume 0 so the media opens in the background;
        /// musicPlayer_MediaOpened then stops it, restores full volume and records the duration.
        /// With Manual LoadedBehavior, only the explicit Play, Pause and Stop calls in this class
        /// drive the player.
        /// </summary>
        private void PrepareAudio(string file)
        {
            musicPlayer = new MediaElement();
            this.musicPanel.Children.Add(musicPlayer);
            musicPlayer.Volume = 0;
            musicPlayer.LoadedBehavior = MediaState.Manual;
            musicPlayer.MediaOpened += new RoutedEventHandler(musicPlayer_MediaOpened);
            musicPlayer.Visibility = System.Windows.Visibility.Hidden;
            musicPlayer.BeginInit();
            musicPlayer.Source = new Uri(file);
            musicPlayer.EndInit();
            musicPlayer.Play();
        }

        void musicPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            musicReady = true;
            musicDuration = musicPlayer.NaturalDuration.TimeSpan;
            // Stop returns the silent start to the beginning, ready for PlaySound to seek and
            // play.
            musicPlayer.Stop();
            musicPlayer.Volume=1;
        }

        /// <summary>
        /// Decodes frame p into a new BitmapImage and makes it the Source. p is stored in
        /// currentframe first, even when it is past framecount or the frame has no known end and
        /// nothing is drawn.
        /// </summary>
        private unsafe void ShowFrame(int p)
        {
            if (_hasVideo)
            {
                currentframe = p;
                if (p < framecount)
                {
                    // The next offset ends a frame; the spare slots after the recorded frames hold
                    // 0, so past the last one the frame shown stays.
                    if (data == null)
                    {
                        if (p + 1 < frames.Length && frames[p + 1] > frames[p])
                        {
                            // The frame length is the gap to the next offset: frames[3] = 5000 and
                            // frames[4] = 7200 give 2200 bytes.
                            int mylen = (int)(frames[p + 1] - frames[p]);
                            backbuffer = new BitmapImage();
                            backbuffer.BeginInit();
                            mystream.Seek(frames[p], SeekOrigin.Begin);
                            mystream.Read(copybuffer, 0, mylen);

                            backbuffer.StreamSource = new MemoryStream(copybuffer);
                            backbuffer.EndInit();
                            this.Source = backbuffer;
                        }
                    }
                    else
                    {

                        if (p + 1 < frames.Length && frames[p + 1] > frames[p])
                        {
                            int mylen = (int)(frames[p + 1] - frames[p]);
                            // Reads straight from the in-memory copy of the file at the frame's
                            // offset, without copying the frame.
                            UnmanagedMemoryStream mUnmanaged = new UnmanagedMemoryStream(data + frames[p], mylen);

                            backbuffer = new BitmapImage();
                            backbuffer.BeginInit();
                            backbuffer.StreamSource = mUnmanaged;
                            backbuffer.EndInit();
                            this.Source = backbuffer;
                        }
                    }
                }
            }
        }

        public bool HasVideo
        {
            get { return _hasVideo; }
        }

        /// <summary>
        /// Reads 0 and ignores writes while no player exists; written values are clamped, so 1.5
        /// becomes 1 and -0.2 becomes 0.
        /// </summary>
        public double Volume
        {
            get
            {
                if (musicPlayer != null)
                    return (musicPlayer.Volume);
                else
                    return 0;
            }
            set
            {
                double vol = value;
                if (vol > 1)
                    vol = 1;
                if (vol < 0)
                    vol = 0;
                if (musicPlayer != null)
                    musicPlayer.Volume = vol;
            }
        }

        /// <summary>
        /// Clamped to -1..1 before reaching the player; the getter does not read the player and
        /// returns 0.
        /// </summary>
        public double Balance
        {
            get
            {
                return 0;
            }
            set
            {
                double bal = value;
                if (bal > 1)
                    bal = 1;
                if (bal < -1)
                    bal = -1;
                if (musicPlayer != null)
                    musicPlayer.Balance = bal;
            }
        }

        /// <summary>
        /// Video time comes from the frame index: frame 50 at 40 ms per frame reads as 2000 ms.
        /// Sound-only sources report the player's own position.
        /// </summary>
        public TimeSpan Position
        {
            get
            {
                if (_hasVideo)
                {
                    double pos = currentframe * frameDur;
                    return TimeSpan.FromMilliseconds(pos);
                }

                if (_hasAudio)
                {
                    return (musicPlayer.Position);
                }
                return new TimeSpan(0);
            }
            set
            {
                if (_hasVideo)
                {
                    // Truncates to a whole frame: 1030 ms at 40 ms per frame shows frame 25.
                    int frame = (int)(value.TotalMilliseconds / frameDur);
                    ShowFrame(frame);
                }
                if (_hasAudio)
                {
                    double cur = musicPlayer.Position.TotalMilliseconds;
                    double tar = value.TotalMilliseconds;
                    // The player is moved only when it is more than 100 ms from the target: at
                    // 5000 ms, a target of 5080 leaves it alone and a target of 5200 seeks it.
                    if (cur > tar + 100 || cur < tar - 100)
                        musicPlayer.Position = value;
                }
            }
        }

        public int Frame
        {
            get
            {
                return currentframe;
            }
            set
            {
                ShowFrame(value);
            }
        }

        /// <summary>
        /// Video length is the frame count times the frame duration, so 250 frames at 40 ms give 10
        /// s; for sound, it waits until the player has reported its duration.
        /// </summary>
        public TimeSpan NaturalDuration
        {
            get
            {
                if (_hasVideo)
                {
                    return TimeSpan.FromMilliseconds(framecount * frameDur);
                }


                if (_hasAudio)
                    if (musicPlayer != null)
                    {
                        if (this.musicReady)
                            return this.musicDuration;
                        else
                        {

                            // MediaOpened sets musicReady on this UI thread, so its messages are
                            // pumped while waiting.
                            while (!musicReady)
                                System.Windows.Forms.Application.DoEvents();
                            return musicDuration;
                        }
                    }
                    else
                        return new TimeSpan(0);

                return new TimeSpan(0);
            }
        }

        /// <summary>
        /// Unlike NaturalDuration, the unit depends on the mode: a frame count for video,
        /// milliseconds for sound.
        /// </summary>
        public int Length
        {
            get
            {
                if (_hasVideo)
                {
                    return framecount;
                }


                if (_hasAudio)
                    if (musicPlayer != null)
                    {
                        if (this.musicReady)
                            return (int)this.musicDuration.TotalMilliseconds;
                        else
                        {

                            // MediaOpened sets musicReady on this UI thread, so its messages are
                            // pumped while waiting.
                            while (!musicReady)
                                System.Windows.Forms.Application.DoEvents();
                            return (int)musicDuration.TotalMilliseconds;
                        }
                    }
                    else
                        return 0;

                return 0;
            }
        }



        /// <summary>
        /// pos is a fraction of the video and height is the thumbnail height in pixels; the width
        /// follows the source's aspect ratio.
        /// </summary>
        internal unsafe System.Drawing.Bitmap GetThumbnail(double pos, int height)
        {
            if (_hasVideo)
            {
                System.Drawing.Bitmap backup = null;
                // With 100 offsets, pos 0.5 picks frame 50, while pos 1 gives 100, clamped to 98
                // so that frames[p + 1] exists.
                int p = (int)(frames.Count() * pos);
                if (p > framecount - 2)
                    p = framecount - 2;
                // Past the recorded frames the spare slots hold 0: the last frame with a known end
                // stands for them.
                while (p > 0 && frames[p + 1] <= frames[p])
                    p--;
                if (data == null)
                {
                    int mylen = (int)(frames[p + 1] - frames[p]);
                    {
                        backbuffer = new BitmapImage();
                        backbuffer.BeginInit();
                        mystream.Seek(frames[p], SeekOrigin.Begin);
                        mystream.Read(copybuffer, 0, mylen);

                        using (MemoryStream ms = new MemoryStream(copybuffer))
                        {
                            System.Drawing.Image b = System.Drawing.Image.FromStream(ms);
                            double ratio = (double)b.Width / b.Height;
                            // A 1280 by 720 frame at height 60 gives a ratio of about 1.78 and a
                            // 106 by 60 bitmap.
                            backup = new System.Drawing.Bitmap(b, (int)(height * ratio), height);
                            b.Dispose();
                        }
                    }
                }
                else
                {

                    if (p + 1 < frames.Length)
                    {
                        int mylen = (int)(frames[p + 1] - frames[p]);
                        UnmanagedMemoryStream mUnmanaged = new UnmanagedMemoryStream(data + frames[p], mylen);

                        System.Drawing.Image b = System.Drawing.Image.FromStream(mUnmanaged);
                        double ratio = (double)b.Width / b.Height;
                        backup = new System.Drawing.Bitmap(b, (int)(height * ratio), height);
                        b.Dispose();
                    }
                }
                return backup;
            }
            if (_hasStaticImage)
            {
                // The cached 100-pixel thumbnail is rescaled rather than the full picture being
                // reloaded.
                double ratio = (double)_staticThumbImage.Width / _staticThumbImage.Height;
                System.Drawing.Bitmap backup = new System.Drawing.Bitmap(_staticThumbImage, (int)(height * ratio), height);
                return backup;
            }
            if (_hasAudio)
            {
                // Sound-only sources get the note resource as their thumbnail; with nothing
                // loaded, the method returns null.
                System.Drawing.Bitmap m = Properties.Resources.note;
                double ratio = (double)m.Width / m.Height;
                System.Drawing.Bitmap backup = new System.Drawing.Bitmap(m, (int)(height * ratio), height);
                m.Dispose();
                return backup;
            }
            return null;
        }

        private System.Drawing.Bitmap BitmapImage2Bitmap(BitmapImage bitmapImage)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);
                System.Drawing.Bitmap thumbnail = new System.Drawing.Bitmap(outStream);

                return thumbnail;
            }
        }

        /// <summary>
        /// pos is in milliseconds. If the player has not opened yet, this waits for it, then seeks
        /// and plays unless paused. The paused flag is recorded even when there is no player.
        /// </summary>
        internal void PlaySound(double pos, bool paused)
        {
            if (_hasAudio == false)
                return;
            if (musicPlayer != null)
            {
                if (musicReady)
                {
                    musicPlayer.Position = TimeSpan.FromMilliseconds(pos);
                    if (!paused)
                        musicPlayer.Play();
                }
                else
                {

                    // MediaOpened sets musicReady on this UI thread, so its messages are pumped
                    // while waiting.
                    while (!musicReady)
                        System.Windows.Forms.Application.DoEvents();
                    musicPlayer.Position = TimeSpan.FromMilliseconds(pos);
                    if (!paused)
                        musicPlayer.Play();
                }
            }
            _soundPaused = paused;
        }

        /// <summary>
        /// Frees the frames loaded into RAM and closes the streamed file.
        /// </summary>
        private unsafe void ReleaseFrames()
        {
            // FreeHGlobal does nothing for a zero handle, so this can run before anything was
            // loaded and twice in a row; clearing data and mystream leaves no frame source behind.
            Marshal.FreeHGlobal(handle);
            handle = IntPtr.Zero;
            data = null;
            if (mystream != null)
                mystream.Close();
            mystream = null;
        }

        /// <summary>
        /// Frees the frames and the open file; for sound, clearing Source releases the media before
        /// the player reference is dropped. The MediaElement itself is not removed from musicPanel
        /// here.
        /// </summary>
        internal void Unload()
        {
            ReleaseFrames();
            if (_hasAudio == false)
                return;
            if (musicPlayer != null)
                musicPlayer.Source = null;
            musicPlayer = null;
        }

        /// <summary>
        /// This and the pause and resume calls below return at once for sources without sound;
        /// pause and resume also keep _soundPaused in step.
        /// </summary>
        internal void StopSound()
        {
            if (_hasAudio == false)
                return;
            if (musicPlayer != null)
                musicPlayer.Stop();
        }

        internal void PauseSound()
        {
            if (_hasAudio == false)
                return;
            _soundPaused = true;
            if (musicPlayer != null)
                musicPlayer.Pause();
        }

        internal void ResumeSound()
        {
            if (_hasAudio == false)
                return;
            _soundPaused = false;
            if (musicPlayer != null)
                musicPlayer.Play();
        }
    }
    
}
