/*
 * Manages the media items of one projector track: DynamicsVideo elements and plain Rectangles,
 * stacked on the Contents canvas and looked up by Guid in a Hashtable. Loading, moving and
 * unloading keep Contents and the lookup table in step. The playback calls show or hide an item
 * and forward seek, play, pause and stop to the video. CheckTime, UnloadVideo and StopVideo by id
 * marshal through Dispatcher.Invoke and can be called from any thread; the other methods touch WPF
 * elements directly and need the UI thread. TransformData and the Event flags record which
 * properties were changed so that ResetVideoProps restores just those.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace RealtimeVideoProjector
{
    /// <summary>
    /// Alpha (22) and Speed (23) are not single bits: Alpha shares the Volume and Balance bits, and
    /// Speed additionally shares Matrix. A mask test for Alpha therefore also succeeds when Volume
    /// or Balance is set, and a test for Speed also succeeds when Matrix is set.
    /// </summary>
    [Flags]
    public enum Event
    {
        Matrix=1,
        Volume=2,
        Balance=4,
        Blur=8,
        Alpha=16+4+2,
        Speed=16+4+2+1
    }
    /// <summary>
    /// width and height are scale factors, where 1 means unchanged, and rot is a fraction of a full
    /// turn; affectedByEvent collects Event flags until ResetVideoProps clears them.
    /// </summary>
    public class TransformData
    {
        public double width=1;
        public double height=1;
        public double rot = 0;
        public double x=0;
        public double y=0;

        public Event affectedByEvent=0;
        /// <summary>
        /// Matrix.Scale, Rotate and Translate each append, so a point is scaled, then rotated about
        /// the origin, then moved. Example: width 2, height 1, rot 0.25 (90 degrees), x 10, y 0
        /// sends (1,0) to (2,0), then to (0,2), then to (10,2).
        /// </summary>
        public Matrix MakeMatrix()
        {
            Matrix m = new Matrix();
            m.Scale(width, height);
            m.Rotate(rot * 360);
            m.Translate(x, y);
            return m;
        }
        /// <summary>
        /// Restores the same values a new instance has; affectedByEvent is left alone.
        /// </summary>
        public void Reset()
        {
            width = 1;
            height = 1;
            rot = 0;
            x = 0;
            y = 0;
        }
    }
    /// <summary>
    /// Pairs an element with the TransformData applied to it; both are held by reference.
    /// </summary>
    public class TransformedMedia
    {
        public FrameworkElement ele;
        public TransformData transform;
        public TransformedMedia(FrameworkElement ele, TransformData transform)
        {
            this.ele = ele;
            this.transform = transform;
        }
    }

    /// <summary>
    /// Interaction logic for Track.xaml
    /// </summary>
    public partial class Track : UserControl
    {
        /// <summary>
        /// Volume and Balance forward to this element only when it is a DynamicsVideo, and IsKeying
        /// reports true only when it is a Rectangle.
        /// </summary>
        FrameworkElement activeEvent = null;
        /// <summary>
        /// Maps each item's Guid to its DynamicsVideo or Rectangle; every loading method adds the
        /// element to Contents and here, and Hashtable.Add throws ArgumentException on a duplicate
        /// Guid.
        /// </summary>
        Hashtable lookup = new Hashtable();
        /// <summary>
        /// Last values written through Volume and Balance, kept even when no video is active.
        /// </summary>
        double currVol = 1.0;
        double currSpeed = 1.0;
        double currBal = 0;

        int activeEventIndex = 0;
        bool globalPause = false;
        int eventCounter = 0;
        /// <summary>
        /// Passed to every DynamicsVideo this track creates.
        /// </summary>
        uint _tracknumber;
        

        /// <summary>
        /// May be null, in which case ResetVideoProps does nothing.
        /// </summary>
        internal TransformData transformData;
        /// <summary>
        /// Copied into each DynamicsVideo at load time, so it should be set before LoadVideo;
        /// assigning it later does not reach videos already loaded.
        /// </summary>
        public Canvas musicPanel;

        public Track(uint tracknumber)
        {
            _tracknumber = tracknumber;
            InitializeComponent();
        }
            
        /// <summary>
        /// Creates a hidden video at the canvas origin and registers it under id. Its size is this
        /// track's current ActualWidth and ActualHeight, which are 0 before the first layout pass;
        /// SizeChange resizes it later. This method needs the UI thread, and a duplicate id makes
        /// lookup.Add throw.
        /// </summary>
        internal void LoadVideo(string file,Guid id)
        {
            
            DynamicsVideo ele = new DynamicsVideo(_tracknumber);
            ele.musicPanel = musicPanel;
            ele.Width = this.ActualWidth;
            ele.Height = this.ActualHeight;
            ele.Visibility = Visibility.Hidden;
            ele.VideoSource = file;
            ele.Loaded += new RoutedEventHandler(ele_Loaded);

            ele.RenderTransform = null;
            ele.Width = ActualWidth;
            ele.Height = ActualHeight;
            Contents.Children.Add(ele);
            ele.SetValue(Canvas.TopProperty, 0.0);
            ele.SetValue(Canvas.LeftProperty, 0.0);
            ele.Visibility = Visibility.Hidden;
            lookup.Add(id, ele);
        }

        /// <summary>
        /// Reuses the existing element for a new file and puts it back to hidden, full size and at
        /// the origin. Returns 1 when id was found and 0 otherwise. The cast requires the id to map
        /// to a DynamicsVideo; an id for a Rectangle throws InvalidCastException.
        /// </summary>
        internal int ReLoadVideo(Guid id, string file)
        {
            if (lookup.Contains(id))
            {
                DynamicsVideo ele = (DynamicsVideo)lookup[id];
                ele.Width = this.ActualWidth;
                ele.Height = this.ActualHeight;
                ele.Visibility = Visibility.Hidden;
                ele.VideoSource = file;

                ele.RenderTransform = null;
                ele.Width = ActualWidth;
                ele.Height = ActualHeight;
                ele.SetValue(Canvas.TopProperty, 0.0);
                ele.SetValue(Canvas.LeftProperty, 0.0);
                ele.Visibility = Visibility.Hidden;
                return 1;       
            }
            return 0;
        }

        /// <summary>
        /// Adds a hidden, full-size Rectangle with no Fill under id; SizeChange clips it only after
        /// a Fill has been set. AddLaserKey builds the same kind of element.
        /// </summary>
        public void AddColorOverlay(Guid id)
        {
            Rectangle ele = new Rectangle();

            ele.Width = this.ActualWidth;
            ele.Height = this.ActualHeight;


            Contents.Children.Add(ele);
            ele.SetValue(Canvas.TopProperty, 0.0);
            ele.SetValue(Canvas.LeftProperty, 0.0);
            ele.Visibility = Visibility.Hidden;
            lookup.Add(id, ele);
        }

        public void AddLaserKey(Guid id)
        {
            Rectangle ele = new Rectangle();

            ele.Width = this.ActualWidth;
            ele.Height = this.ActualHeight;


            Contents.Children.Add(ele);

            ele.SetValue(Canvas.TopProperty, 0.0);
            ele.SetValue(Canvas.LeftProperty, 0.0);
            ele.Visibility = Visibility.Hidden;
            lookup.Add(id, ele);
        }



        void ele_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The item must leave this track's Contents and lookup before InjectItem runs, because a
        /// WPF element can have only one parent panel. The target track then resizes and hides it
        /// under the same Guid.
        /// </summary>
        internal void MoveItemTo(Guid id, Track track)
        {
            FrameworkElement ele = (FrameworkElement)lookup[id];
            this.Contents.Children.Remove((FrameworkElement)lookup[id]);
            lookup.Remove(id);
            track.InjectItem(ele,id);
        }


        /// <summary>
        /// Types are matched exactly with GetType, so only DynamicsVideo and Rectangle are
        /// re-added. A moved video is hidden, loses its RenderTransform and takes this track's
        /// size.
        /// </summary>
        private void InjectItem(FrameworkElement ele, Guid id)
        {
            if (ele.GetType() == typeof(DynamicsVideo))
            {
                
                ele.Width = this.ActualWidth;
                ele.Height = this.ActualHeight;
                ele.Visibility = Visibility.Hidden;

                ele.RenderTransform = null;
                ele.Width = ActualWidth;
                ele.Height = ActualHeight;
                Contents.Children.Add(ele);
                ele.SetValue(Canvas.TopProperty, 0.0);
                ele.SetValue(Canvas.LeftProperty, 0.0);
                ele.Visibility = Visibility.Hidden;
                lookup.Add(id, ele);
            }
            else if (ele.GetType() == typeof(Rectangle))
            {
 
                ele.Width = this.ActualWidth;
                ele.Height = this.ActualHeight;


                Contents.Children.Add(ele);
                ele.SetValue(Canvas.TopProperty, 0.0);
                ele.SetValue(Canvas.LeftProperty, 0.0);
                ele.Visibility = Visibility.Hidden;
                lookup.Add(id, ele);

            }
        }

        /// <summary>
        /// Write-only: the value goes to the active video if there is one, and is always recorded
        /// in currVol.
        /// </summary>
        public double Volume
        {
            set
            {
                if (activeEvent != null &&
                    activeEvent.GetType() == typeof(DynamicsVideo))
                {
                    ((DynamicsVideo)activeEvent).Volume = value;
                }
                currVol = value;
            }
        }




        /// <summary>
        /// Same pattern as Volume, recording the value in currBal.
        /// </summary>
        public double Balance
        {
            set
            {
                if (activeEvent != null &&
                    activeEvent.GetType() == typeof(DynamicsVideo))
                {
                    ((DynamicsVideo)activeEvent).Balance = value;
                }
                currBal = value;
            }
        }

        /// <summary>
        /// Seeks a video by milliseconds; unknown ids and Rectangles are ignored.
        /// </summary>
        internal void SetPos(Guid id, double posMS)
        {
            if (lookup.Contains(id))
            {
                if(lookup[id].GetType()==typeof(DynamicsVideo))
                {

                    ((DynamicsVideo)lookup[id]).Position = TimeSpan.FromMilliseconds(posMS);
                }
            }
        }
        /// <summary>
        /// Seeks by frame number through DynamicsVideo.Frame, with the same rules for unknown ids
        /// and Rectangles.
        /// </summary>
        internal void SetPos(Guid id, int frame)
        {
            if (lookup.Contains(id))
            {
                if (lookup[id].GetType() == typeof(DynamicsVideo))
                {
                    ((DynamicsVideo)lookup[id]).Frame = frame;
                }
            }
        }
        /// <summary>
        /// Perc is a fraction of the duration, not a percentage. For a 120000 ms video, 0.5 seeks
        /// to 60000 ms, while 50 would ask for 6000000 ms.
        /// </summary>
        internal void SetPosPerc(Guid id, double Perc)
        {
            if (lookup.Contains(id))
            {
                if (lookup[id].GetType() == typeof(DynamicsVideo))
                {
                    ((DynamicsVideo)lookup[id]).Position = TimeSpan.FromMilliseconds( Perc * ((DynamicsVideo)lookup[id]).NaturalDuration.TotalMilliseconds);
                }
            }
        }
        /// <summary>
        /// Returns -1 as the not-found marker for an unknown id or a non-video item; GetLength and
        /// GetFramecount use the same marker.
        /// </summary>
        internal double GetPos(Guid id)
        {
            if (lookup.Contains(id))
            {
                if(lookup[id].GetType()==typeof(DynamicsVideo))
                {
                    return ((DynamicsVideo)lookup[id]).Position.TotalMilliseconds;
                }
            }
            return -1;
        }

        internal double GetLength(Guid id)
        {
            if (lookup.Contains(id))
            {
                if (lookup[id].GetType() == typeof(DynamicsVideo))
                {
                    return ((DynamicsVideo)lookup[id]).NaturalDuration.TotalMilliseconds;
                }
            }
            return -1;
        }


        internal int GetFramecount(Guid id)
        {

            if (lookup.Contains(id))
            {
                if (lookup[id].GetType() == typeof(DynamicsVideo))
                {
                    return ((DynamicsVideo)lookup[id]).Length;
                }
            }
            return -1;
        }

        /// <summary>
        /// Pulls a video back toward the controller's clock posMS. It runs synchronously on the UI
        /// thread at Send priority, so it can be called from any thread. The drift is corrected
        /// only when it exceeds the tolerance diffMS and either the track is globally paused or the
        /// drift is over 500 ms. When paused it seeks to posMS exactly; when playing it seeks to
        /// posMS plus diffMS.
        /// </summary>
        internal void CheckTime(Guid id,uint posMS, int diffMS)
        {
        
            this.Dispatcher.Invoke(
                 new Action(
                 delegate()
                 { 
                     if (lookup.Contains(id))
                     {
                         if (lookup[id].GetType() == typeof(DynamicsVideo))
                         {
                             int timeMS;
                             int diff;
                             timeMS=(int) ((DynamicsVideo)lookup[id]).Position.TotalMilliseconds;
                             diff = timeMS - (int)posMS;
                    
                             if (diff < 0)
                             {
                             diff = diff * -1;
                             }
                             // Example with posMS 10000 and diffMS 100: a video at 10700 has drift
                             // 700, which passes both limits, so it is sent to 10100. A video at
                             // 10300 has drift 300, which passes the tolerance but not 500, so it
                             // is left alone unless the track is paused.
                             if (diff > diffMS)
                             {
                                     if (this.globalPause || diff>500)
                                     {
                                        ((DynamicsVideo)lookup[id]).Position = TimeSpan.FromMilliseconds(posMS + (this.globalPause ? 0 : diffMS));
                                     }
                         
                             }
                    
                         }
                     }
                 }), System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// Counts registered items, videos and rectangles alike.
        /// </summary>
        internal int Count()
        {
            return lookup.Count;
        }

    

        /// <summary>
        /// Stretches every child to the canvas and clips the drawing of each Rectangle that has a
        /// Fill to bounds. That Fill must be a DrawingBrush whose Drawing is a DrawingGroup, or the
        /// casts throw.
        /// </summary>
        internal void SizeChange(Canvas canvas, PathFigure bounds)
        {
            foreach(FrameworkElement x in Contents.Children) 
            {
                x.Width = canvas.ActualWidth;
                x.Height = canvas.ActualHeight;
                if (x.GetType() == typeof(Rectangle))
                {
                    PathGeometry geo = new PathGeometry();
                    geo.Figures.Add(bounds);
                    if (((Rectangle)x).Fill != null)
                    {
                        ((DrawingGroup)((DrawingBrush)((Rectangle)x).Fill).Drawing).ClipGeometry = geo;
                    }
                }
            }
        }
        /// <summary>
        /// Does the same resizing and clipping as the overload above; e is not read.
        /// </summary>
        internal void SizeChange(SizeChangedEventArgs e, Canvas canvas, PathFigure bounds)
        {
            foreach (FrameworkElement x in Contents.Children)
            {
                x.Width = canvas.ActualWidth;
                x.Height = canvas.ActualHeight;
                if (x.GetType() == typeof(Rectangle))
                {
                    PathGeometry geo = new PathGeometry();
                    geo.Figures.Add(bounds);
                    if (((Rectangle)x).Fill != null)
                    {
                        ((DrawingGroup)((DrawingBrush)((Rectangle)x).Fill).Drawing).ClipGeometry = geo;
                    }

                }
            }
        }

        /// <summary>
        /// Restores only the properties whose Event bits are set, then clears the bits so a second
        /// call does nothing. Because Alpha and Speed overlap other bits, flags of just Volume (2)
        /// also pass the Alpha and Speed tests (2 &amp; 22 and 2 &amp; 23 are both 2), so Opacity
        /// and SpeedRatio are reset too. A set Blur bit requires Effect to be a BlurEffect.
        /// </summary>
        public void ResetVideoProps()
        {
            if (transformData != null)
            {
                if (transformData.affectedByEvent != 0)
                {
                if ((transformData.affectedByEvent & Event.Matrix) != 0)
                {
                    transformData.Reset();
                    // After Reset, MakeMatrix yields the identity, so the track's transform is
                    // cleared.
                    RenderTransform = new MatrixTransform(transformData.MakeMatrix());

                }
                if ((transformData.affectedByEvent & Event.Blur) != 0)
                {
                    ((BlurEffect)(Effect)).Radius = 0;
                }
                if ((transformData.affectedByEvent & Event.Volume) != 0)
                {
                    this.Volume = 1;
                }
                if ((transformData.affectedByEvent & Event.Balance) != 0)
                {
                    this.Balance = 0;
                }
                if ((transformData.affectedByEvent & Event.Alpha) != 0)
                {
                    Opacity = 1;
                }
                if ((transformData.affectedByEvent & Event.Speed) != 0)
                {
                    SpeedRatio = 1;
                }
                transformData.affectedByEvent = 0;
                }

            }
        }
        public double SpeedRatio
        {
            set
            {
            }
        }

        internal bool IsKeying()
        {
            if (activeEvent != null &&
                activeEvent.GetType() == typeof(Rectangle))
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Holds the Rectangle last shown by PlayVideo; it is cleared when that Rectangle is
        /// unloaded, or when any Rectangle is stopped by id.
        /// </summary>
        internal Rectangle keyingElement;
        /// <summary>
        /// Shows the item. A video is seeked to pos milliseconds and its sound started with the
        /// paused flag; a Rectangle becomes keyingElement. Returns false for unknown ids or other
        /// element types. The method is not marshalled, so call it on the UI thread.
        /// </summary>
        internal bool PlayVideo(Guid id, double pos,bool paused)
        {
            if (lookup.Contains(id))
            {
                if (lookup[id].GetType() == typeof(DynamicsVideo))
                {
                    ((DynamicsVideo)lookup[id]).Visibility = Visibility.Visible;
                    ((DynamicsVideo)lookup[id]).Position = TimeSpan.FromMilliseconds(pos);
                    ((DynamicsVideo)lookup[id]).PlaySound(pos,paused);
                    return true;
                }
                else if (lookup[id].GetType() == typeof(Rectangle))
                {
                    ((Rectangle)lookup[id]).Visibility = Visibility.Visible;
                    keyingElement = (Rectangle)lookup[id];
                    return true;
                }
            }
            return false;
        }

        internal void UnloadVideo(Guid id)
        {



            // Removes the item from Contents and from lookup on the UI thread, unloading a video
            // first; unknown ids are ignored.
            this.Dispatcher.Invoke(
                 new Action(
                 delegate()
            {
                if (lookup.Contains(id))
                {
                    if (lookup[id].GetType() == typeof(Rectangle))
                    {
                        if (keyingElement == lookup[id])
                        {
                            keyingElement = null;
                        }
                        Contents.Children.Remove((Rectangle)lookup[id]);
                    }
                    else if (lookup[id].GetType() == typeof(DynamicsVideo))
                    {
                        ((DynamicsVideo)lookup[id]).Unload();
                        Contents.Children.Remove((DynamicsVideo) lookup[id]);
                    }
                    lookup.Remove(id);

                }
            }), System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// Hides the item but keeps it registered, so PlayVideo can show it again. Stopping any
        /// Rectangle clears keyingElement, even when a different Rectangle was the keying one.
        /// </summary>
        internal void StopVideo(Guid id)
        {
            this.Dispatcher.Invoke(
                new Action(
                delegate()
             {
                if (lookup.Contains(id))
                {
                    if (lookup[id].GetType() == typeof(DynamicsVideo))
                    {
                    ((DynamicsVideo)lookup[id]).Visibility = Visibility.Hidden;
                    ((DynamicsVideo)lookup[id]).StopSound();
                    }
                    else if (lookup[id].GetType() == typeof(Rectangle))
                    {
                    ((Rectangle)lookup[id]).Visibility = Visibility.Hidden;
                    keyingElement = null;
                    }
            }
            }), System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// Returns null for unknown or non-video ids.
        /// </summary>
        internal System.Drawing.Image GetThumbnail(Guid id, double pos, int height)
        {
            if (lookup.Contains(id))
            {
                if (lookup[id].GetType() == typeof(DynamicsVideo))
                {
                    return ((DynamicsVideo)lookup[id]).GetThumbnail(pos, height);
                }
            }
            return null;
        }

        /// <summary>
        /// Pause, stop and resume act on every DynamicsVideo in Contents regardless of its id or
        /// visibility, and leave Visibility unchanged.
        /// </summary>
        internal void PauseVideo()
        {
            foreach(FrameworkElement x in Contents.Children)
            {
                if (x.GetType() == typeof(DynamicsVideo))
                {
                 ((DynamicsVideo)x).PauseSound();
                }
            }
        }
        internal void StopVideo()
        {
            foreach (FrameworkElement x in Contents.Children)
            {
                if (x.GetType() == typeof(DynamicsVideo))
                {
                    ((DynamicsVideo)x).StopSound();
                }
            }
        }

        internal void ResumeVideo()
        {
            foreach (FrameworkElement x in Contents.Children)
            {
                if (x.GetType() == typeof(DynamicsVideo))
                {
                    ((DynamicsVideo)x).ResumeSound();
                }
            }
        }
    }
}
