/*
 * Hosts the projected video tracks on a canvas and turns laser point lists into black masks over
 * keyed tracks. Each track is a Track control stored in lookup under its uint key. It is created
 * on first use at the stage size, hidden at the canvas origin and given a Z order. Calls from
 * other threads go through the window's Dispatcher, some queued with BeginInvoke and some waited
 * on with Invoke. activeTracks lists what PlayVideo started so Stop, Pause and Resume can act on
 * it, while keyingTracks lists tracks whose keyingElement gets a fresh EvenOdd geometry, either
 * from the 40 ms timer reading points through native function pointers or from SetKeyingBuffer;
 * Window_SizeChanged keeps sizeX, sizeY, ratio, offset and the bounds figures in step with the
 * canvas for every mask build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO;

using System.Collections;
using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Windows.Interop;





namespace RealtimeVideoProjector
{
    /// <summary>
    /// Stage.xaml の相互作用ロジック
    /// </summary>
    public partial class Stage : Window
    {
        /// <summary>
        /// Maps a boxed uint track key to its Track. ResetAllVideoProps, GetVideos and
        /// GetVideosWithoutKeying only probe the single-bit keys 1, 2, 4 up to 0x80000000, while
        /// the other methods look up the key exactly as given.
        /// </summary>
        Hashtable lookup = new Hashtable();
        /// <summary>
        /// Filled by PlayVideo on the calling thread and read on the UI thread by Stop, Pause and
        /// Resume. Add does no duplicate check, so a track played twice is listed twice and one
        /// Remove drops only one entry.
        /// </summary>
        List<uint> activeTracks = new List<uint>();
        /// <summary>
        /// Tracks whose keyingElement receives the mask. AddLaserKey lists each key once,
        /// UnloadVideo drops it when the track empties, and Clear replaces the list.
        /// </summary>
        List<uint> keyingTracks = new List<uint>();
        private bool notLoaded=true;
        double sizeX;
        double sizeY;
        private string points = "";
        /// <summary>
        /// Closed rectangle over the whole stage. It goes into every mask geometry and also clips
        /// the mask drawing when a brush is first built.
        /// </summary>
        private PathFigure bounds;
        /// <summary>
        /// The same rectangle inset by one pixel. Adding it under the EvenOdd rule flips inside and
        /// outside of the mask everywhere except a one-pixel rim.
        /// </summary>
        private PathFigure invbounds;
        private Rectangle keyingElement;
        /// <summary>
        /// Set by InvertKeying and read only while a mask geometry is built, so a change shows with
        /// the next tick or SetKeyingBuffer call.
        /// </summary>
        private bool notInverted = true;
        /// <summary>
        /// Created by the first AddLaserKey and not stopped by Clear; its tick does nothing while
        /// keyingTracks is empty.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        public Stage()
        {
            InitializeComponent();
            Settings.Install();
            Settings.Init();
            // In WPF the constructor runs before layout, so ActualWidth and ActualHeight are
            // normally 0 here and both figures stay degenerate until Window_SizeChanged rebuilds
            // them.
            sizeX = this.ActualWidth;
            sizeY = this.ActualHeight;
            bounds = new PathFigure();
            bounds.StartPoint = new Point(0, 0);
            // Segments are added with isStroked false, so the figure only contributes fill and
            // draws no outline.
            bounds.Segments.Add(new LineSegment(new Point(0, 1 * sizeY), false));
            bounds.Segments.Add(new LineSegment(new Point(1 * sizeX, 1 * sizeY), false));
            bounds.Segments.Add(new LineSegment(new Point(1 * sizeX, 0), false));
            bounds.IsFilled = true;
            bounds.IsClosed = true;
            invbounds = new PathFigure();
            invbounds.StartPoint = new Point(1, 1);
            invbounds.Segments.Add(new LineSegment(new Point(1, 1 * sizeY-1), false));
            invbounds.Segments.Add(new LineSegment(new Point(1 * sizeX-1, 1 * sizeY-1), false));
            invbounds.Segments.Add(new LineSegment(new Point(1 * sizeX-1, 1), false));
            invbounds.IsFilled = true;
            invbounds.IsClosed = true;
        }

        internal void LoadVideo(uint track, string file, Guid id)
        {
            


            // Queued without waiting, so the caller returns before the track exists; a call that
            // looks the track up right away may still find no key.
            this.Dispatcher.BeginInvoke(new Action(() => {

                if (lookup.ContainsKey(track))
                {
                    ((Track)(lookup[track])).LoadVideo(file, id);
                }
                else
                {
                    // A new track fills the stage, starts hidden at the canvas origin, and takes
                    // half its track value as the Z order, so higher bits draw on top and the
                    // highest stays positive.
                    Track tr = new Track(track);
                    // Every new track shares the stage's musicPanel.
                    tr.musicPanel = musicPanel;
                    tr.Width = this.ActualWidth;
                    tr.Height = this.ActualHeight;
                    tr.Visibility = Visibility.Hidden;
                    tr.RenderTransform = null;
                    canvas.Children.Add(tr);
                    tr.SetValue(Canvas.ZIndexProperty, (int)(track >> 1));
                    tr.SetValue(Canvas.TopProperty, (double)(0));
                    tr.SetValue(Canvas.LeftProperty, (double)(0));
                    lookup.Add(track, tr);
                    tr.transformData = new TransformData();
                    ((Track)(lookup[track])).LoadVideo(file, id);

                    // SizeChange fits the track to the canvas with the current bounds figure, and
                    // runs after LoadVideo has put the clip into the track.
                    tr.SizeChange(canvas, bounds);
                }
            }));
        }
        /// <summary>
        /// Queues the reload, waits up to one second, then keeps pumping Windows Forms messages
        /// until the operation completes. It returns the Track's result, or 0 when no track has
        /// that key.
        /// </summary>
        internal int ReLoadVideo(uint track, Guid id, string file)
        {
            var op = this.Dispatcher.BeginInvoke(new GetIntDelegate(() =>
            {
                if (lookup.ContainsKey(track))
                {
                    return ((Track)(lookup[track])).ReLoadVideo(id, file);
                }
                else
                {
                    return 0;
                }
            }));
            op.Wait(TimeSpan.FromSeconds(1));
            while (op.Status != DispatcherOperationStatus.Completed)
            {
                // DoEvents processes pending messages on the calling thread while waiting; this
                // loop has no time limit.
                System.Windows.Forms.Application.DoEvents();
            }
            return (int)op.Result;
        }

        /// <summary>
        /// Runs synchronously through Invoke, creating the track the same way LoadVideo does when
        /// the key is new, then adds a colour overlay for id.
        /// </summary>
        public void AddColorOverlay(uint track, Guid id)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (lookup.ContainsKey(track))
                {
                    ((Track)(lookup[track])).AddColorOverlay(id);
                }
                else
                {
                    Track tr = new Track(track);
                    tr.musicPanel = musicPanel;
                    tr.Width = this.ActualWidth;
                    tr.Height = this.ActualHeight;
                    tr.Visibility = Visibility.Hidden;
                    tr.RenderTransform = null;
                    canvas.Children.Add(tr);
                    tr.SetValue(Canvas.ZIndexProperty, (int)(track >> 1));
                    tr.SetValue(Canvas.TopProperty, (double)(0));
                    tr.SetValue(Canvas.LeftProperty, (double)(0));
                    lookup.Add(track, tr);
                    tr.transformData = new TransformData();
                    ((Track)(lookup[track])).AddColorOverlay(id);

                    tr.SizeChange(canvas, bounds);
                }

            }));
        }

        /// <summary>
        /// Same track creation as LoadVideo, plus registration in keyingTracks and a one-time start
        /// of the mask timer, all synchronously on the UI thread.
        /// </summary>
        public void AddLaserKey(uint track, Guid id)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (lookup.ContainsKey(track))
                {
                    ((Track)(lookup[track])).AddLaserKey(id);
                    // Keeps the key listed once when laser keys are added to an existing track
                    // more than once.
                    if (!keyingTracks.Contains(track))
                        keyingTracks.Add(track);
                }
                else
                {
                    Track tr = new Track(track);
                    tr.musicPanel = musicPanel;
                    tr.Width = this.ActualWidth;
                    tr.Height = this.ActualHeight;
                    tr.Visibility = Visibility.Hidden;
                    tr.RenderTransform = null;
                    canvas.Children.Add(tr);
                    tr.SetValue(Canvas.ZIndexProperty, (int)(track >> 1));
                    tr.SetValue(Canvas.TopProperty, (double)(0));
                    tr.SetValue(Canvas.LeftProperty, (double)(0));
                    lookup.Add(track, tr);
                    tr.transformData = new TransformData();
                    // A track with a laser key is masked by the timer and SetKeyingBuffer.
                    keyingTracks.Add(track);


                    ((Track)(lookup[track])).AddLaserKey(id);

                    tr.SizeChange(canvas, bounds);
                }
                // Only the first call creates the timer; later calls leave it running, so one tick
                // handler serves all keying tracks.
                if(dispatcherTimer==null)
                {
                    dispatcherTimer = new DispatcherTimer();
                    dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                    // 40 ms gives at most 25 mask rebuilds per second.
                    dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 40);
                    dispatcherTimer.Start();
                }
            }));
        }

        /// <summary>
        /// Polls the native point buffer and rebuilds the shared mask geometry. It is unsafe
        /// because the native getters write straight into the stack locals through their addresses.
        /// </summary>
        private unsafe void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Nothing happens until both native delegates are set and at least one track is
            // keying.
            if (getCount != null && getVector != null && keyingTracks.Count > 0)
            {
                ushort cnt = 0;

                int xx;
                int yy;
                byte rr;
                byte gg;
                byte bb;
                byte bl;


                // Locals in a method do not move, so these pointers stay valid for every getVector
                // call in this tick; each call overwrites all six values.
                IntPtr pXX = new IntPtr(&xx);
                IntPtr pYY = new IntPtr(&yy);
                IntPtr pBBB = new IntPtr(&bl);
                IntPtr pRR = new IntPtr(&rr);
                IntPtr pGG = new IntPtr(&gg);
                IntPtr pBB = new IntPtr(&bb);
                // Point mapping: x becomes (x + 0x7FFF) / 65535 * sizeX, so x = -32767 gives 0 and
                // x = 32768 gives sizeX. y is scaled by sizeY * ratio, which is the canvas width,
                // then shifted up by offset. On a 1600 x 900 canvas offset is 350, so y = -32767
                // lands at -350, y = 32768 at 1250, and y = 0 near 450, the vertical middle.
                int CHECK_VALUE = 0x7FFF;
                double range = 65535;
                PathGeometry myPathGeometry = new PathGeometry();
                // EvenOdd lets the bounds rectangle and each laser figure cancel: stage area
                // outside all figures is painted, area inside a figure stays open.
                myPathGeometry.FillRule = FillRule.EvenOdd;

                PathFigure myPathFigure = new PathFigure();

                // routing selects the native buffer read. cnt starts at 0, so a call that writes
                // nothing leaves the loop empty.
                getCount(routing, new IntPtr(&cnt));
                if(cnt>0)
                {
                    // Point 0 only sets the start point; its blank flag is never examined.
                    getVector(routing, 0, pXX, pYY, pBBB, pRR, pGG, pBB);
                    myPathFigure.StartPoint = new Point((xx + CHECK_VALUE) / range * sizeX, (yy + CHECK_VALUE) / range * sizeY*ratio-offset);
                }
                 for (int i = 1; i < cnt; i++)
                 {
                     getVector(routing, i, pXX, pYY, pBBB, pRR, pGG, pBB);

                     // A blanked point closes the current figure and starts the next one at that
                     // point, so each lit run between blanks becomes its own closed shape. Figures
                     // closed this way are added even when they have no segments.
                     if (bl == 0x40)//blank
                     {
                         myPathFigure.IsClosed = true;
                         myPathGeometry.Figures.Add(myPathFigure);
                         myPathFigure = new PathFigure();
                         myPathFigure.StartPoint = new Point((xx + CHECK_VALUE) / range * sizeX, (yy + CHECK_VALUE) / range * sizeY * ratio-offset);
                     }
                     else
                     {
                         myPathFigure.Segments.Add(new LineSegment(new Point((xx + CHECK_VALUE) / range * sizeX, (yy + CHECK_VALUE) / range * sizeY * ratio-offset), false));
                     }
                 }
                 // The last figure is added only when it has segments, so a lone start point adds
                 // nothing.
                 if (myPathFigure.Segments.Count > 0)
                 {
                     myPathGeometry.Figures.Add(myPathFigure);
                 }
                 // With no usable points the geometry is only bounds, and the whole stage is
                 // filled black.
                 myPathGeometry.Figures.Add(bounds);
                 // Worked case with inversion: a point inside a laser figure lies in three figures
                 // (odd, filled), while the rest of the stage lies in two (even, open), apart from
                 // the one-pixel rim covered only by bounds.
                 if (!notInverted)
                 {
                     myPathGeometry.Figures.Add(invbounds);
                 }

                 // Every keying track gets the same geometry object.
                 foreach (uint tTrack in keyingTracks)
                 {
                     // After the loop the keyingElement field holds the last listed track's
                     // element, possibly null.
                     keyingElement = ((Track)(lookup[tTrack])).keyingElement;
                     if (keyingElement != null)
                     {
                         // On first use a DrawingBrush is built: a black GeometryDrawing in a
                         // DrawingGroup clipped to bounds, with Stretch.None and top-left
                         // alignment so geometry coordinates map one to one onto the element's
                         // pixels. Later ticks only swap the geometry in Children[0].
                         if (keyingElement.Fill == null || ((DrawingBrush)keyingElement.Fill).Drawing == null)
                         {
                             DrawingBrush drawingBrush = new DrawingBrush();
                             GeometryDrawing geometryDrawing = new GeometryDrawing();
                             DrawingGroup drawingGroup = new DrawingGroup();
                             PathGeometry pgClip = new PathGeometry();
                             pgClip.Figures.Add(bounds);
                             drawingGroup.ClipGeometry = pgClip;
                             geometryDrawing.Geometry = myPathGeometry;
                             geometryDrawing.Brush = new SolidColorBrush(Colors.Black);
                             drawingBrush.Stretch = Stretch.None;
                             drawingBrush.AlignmentX = AlignmentX.Left;
                             drawingBrush.AlignmentY = AlignmentY.Top;
                             drawingGroup.Children.Add(geometryDrawing);
                             drawingBrush.Drawing = drawingGroup;
                             keyingElement.Fill = drawingBrush;
                         }
                         else
                         {
                             ((GeometryDrawing)((DrawingGroup)((DrawingBrush)keyingElement.Fill).Drawing).Children[0]).Geometry = myPathGeometry;
                         }
                     }
                 }
            }
        }

        public void UpdateLaserKey(uint track, int routing, byte[] b)
        {
            
        }

        /// <summary>
        /// Resets one track, found by its exact key, undoing each property whose bit is set in
        /// affectedByEvent and then clearing all the bits. A missing track, missing transformData
        /// or zero flags leave everything unchanged.
        /// </summary>
        public void ResetVideoProps(uint trackMask)
        {
            if (lookup.ContainsKey(trackMask))
            {
                TransformData transformData = ((Track)(lookup[trackMask])).transformData;
                if (transformData != null && transformData.affectedByEvent != 0)
                {

                    // transformData is reset first, then turned into a new MatrixTransform that
                    // replaces the RenderTransform.
                    if ((transformData.affectedByEvent & (Event.Matrix)) != 0)
                    {
                        transformData.Reset();
                        ((FrameworkElement)lookup[trackMask]).RenderTransform = new MatrixTransform(transformData.MakeMatrix());
                    }
                    if ((transformData.affectedByEvent & (Event.Blur)) != 0)
                    {
                        ((BlurEffect)((FrameworkElement)lookup[trackMask]).Effect).Radius = 0;
                    }
                    // Volume goes back to 1 and balance to 0; the exact-type test skips subclasses
                    // of Track.
                    if ((transformData.affectedByEvent & (Event.Volume)) != 0)
                    {
                        if (lookup[trackMask].GetType() == typeof(Track))
                        {
                            ((Track)(lookup[trackMask])).Volume = 1;
                        }
                    }
                    if ((transformData.affectedByEvent & (Event.Balance)) != 0)
                    {
                        if (lookup[trackMask].GetType() == typeof(Track))
                        {
                            ((Track)(lookup[trackMask])).Balance = 0;
                        }
                    }
                    if ((transformData.affectedByEvent & (Event.Alpha)) != 0)
                    {
                        ((FrameworkElement)lookup[trackMask]).Opacity = (1);
                    }

                    // With the flags cleared, a second call does nothing until new events set bits
                    // again.
                    transformData.affectedByEvent = 0;
                }
            }
        }

        /// <summary>
        /// Applies the same reset to every single-bit key. It runs on the calling thread, and Stop
        /// calls it from inside its dispatcher action.
        /// </summary>
        public void ResetAllVideoProps()
        {
            uint track = 1;
            for (int pos = 0; pos < 32; pos++)
            {
                if (lookup.ContainsKey(track))
                {
                    TransformData transformData = ((Track)(lookup[track])).transformData;
                    if (transformData != null && transformData.affectedByEvent != 0)
                    {

                        // Every flagged property is reset (matrix, blur, volume, balance, alpha),
                        // then the whole flag word is cleared.
                        if ((transformData.affectedByEvent & (Event.Matrix)) != 0)
                        {
                            transformData.Reset();
                            ((FrameworkElement)lookup[track]).RenderTransform = new MatrixTransform(transformData.MakeMatrix());
                        }
                        if ((transformData.affectedByEvent & (Event.Blur)) != 0)
                        {
                            ((BlurEffect)((FrameworkElement)lookup[track]).Effect).Radius = 0;
                        }
                        if ((transformData.affectedByEvent & (Event.Volume)) != 0)
                        {
                            // Volume and balance are reset through the Track, which hands them
                            // on to its playing video.
                            if (lookup[track].GetType() == typeof(Track))
                            {
                                ((Track)(lookup[track])).Volume = 1;
                            }
                        }
                        if ((transformData.affectedByEvent & (Event.Balance)) != 0)
                        {
                            if (lookup[track].GetType() == typeof(Track))
                            {
                                ((Track)(lookup[track])).Balance = 0;
                            }
                        }
                        if ((transformData.affectedByEvent & (Event.Alpha)) != 0)
                        {
                            ((FrameworkElement)lookup[track]).Opacity = (1);
                        }

                        transformData.affectedByEvent = 0;
                    }
                }
                // After the 32nd shift track becomes 0, but the loop has already ended.
                track = track << 1;
            }
        }

        /// <summary>
        /// Collects the loaded tracks for each set bit of trackMask in ascending bit order. For
        /// mask 5 (binary 101) it returns the tracks under keys 1 and 4 when present; keys that are
        /// not single bits are never matched.
        /// </summary>
        internal List<Track> GetVideos(uint trackMask)
        {
            List<Track> res=new List<Track>();
            uint track = 1;
            for (int pos = 0; pos < 32; pos++)
            {
                if ((trackMask & track) > 0)
                {
                    if (lookup.ContainsKey(track))
                    {
                        res.Add((Track)(lookup[track]));
                    }
                }
                track = track << 1;
            }

            return res;
        }
        /// <summary>
        /// Like GetVideos, but leaves out tracks whose IsKeying reports true.
        /// </summary>
        internal List<Track> GetVideosWithoutKeying(uint trackMask)
        {
            List<Track> res=new List<Track>();
            uint track = 1;
            for (int pos = 0; pos < 32; pos++)
            {
                if ((trackMask & track) > 0)
                {
                    if (lookup.ContainsKey(track)&&!((Track)(lookup[track])).IsKeying())
                    {
                        res.Add((Track)(lookup[track]));
                    }
                }
                track = track << 1;
            }

            return res;

        }

        internal void GetThump(uint track)
        {
          
        }

        /// <summary>
        /// Marks the track active before marshalling, then plays synchronously so ok carries the
        /// Track's result. A missing key is removed from activeTracks again and yields false.
        /// </summary>
        internal bool PlayVideo(uint track, Guid id, double pos)
        {
            var ok=false;
            activeTracks.Add(track);
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (lookup.ContainsKey(track))
                {
                    // The current globalPause value is handed to the Track along with the clip and
                    // position.
                    ok = ((Track)(lookup[track])).PlayVideo(id, pos,globalPause);
                    ((Track)(lookup[track])).ResetVideoProps();
                    ((Track)(lookup[track])).Visibility = Visibility.Visible;
                }
                else
                {
                    activeTracks.Remove(track);
                    ok = false;
                }
            }));
            return ok;
        }
        /// <summary>
        /// activeTracks is updated at once on the calling thread; the unload itself is queued.
        /// </summary>
        internal void UnloadVideo(uint track, Guid id)
        {
            activeTracks.Remove(track);
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lookup.ContainsKey(track))
                {
                    ((Track)(lookup[track])).UnloadVideo(id);
                    // Once a track holds no clips it is removed from the canvas, the lookup and the
                    // keying tracks, so the next load creates it anew.
                    if (((Track)(lookup[track])).Count() == 0)
                    {
                        canvas.Children.Remove((Track)lookup[track]);
                        lookup.Remove(track);
                        keyingTracks.Remove(track);
                    }
                }
            }));
        }

        /// <summary>
        /// Stops id and hides the track, which stays in lookup for later plays.
        /// </summary>
        internal void StopVideo(uint track, Guid id)
        {
            activeTracks.Remove(track);
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lookup.ContainsKey(track))
                {
                    ((Track)(lookup[track])).StopVideo(id);
                    ((Track)(lookup[track])).Visibility = Visibility.Hidden;
                }
            }));
        }
        /// <summary>
        /// This overload takes milliseconds as a double, and the int overload takes a frame number.
        /// The argument type decides which one runs, so a caller must pass the matching numeric
        /// type.
        /// </summary>
        internal void SetPos(uint track, Guid id, double posMS)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lookup.ContainsKey(track))
                {
                    ((Track)(lookup[track])).SetPos(id, posMS);
                }
            }));

        }
        internal void SetPos(uint track, Guid id, int frame)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lookup.ContainsKey(track))
                {
                    ((Track)(lookup[track])).SetPos(id, frame);
                }
            }));

        }

        internal void SetPosPerc(uint track, Guid id, double Perc)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lookup.ContainsKey(track))
                {
                    ((Track)(lookup[track])).SetPosPerc(id, Perc);
                }
            }));
        }
        /// <summary>
        /// Reads the position on the calling thread without the dispatcher; -1 means no track under
        /// that key.
        /// </summary>
        internal double GetPos(uint track, Guid id)
        {

            if (lookup.ContainsKey(track))
            {
                return ((Track)(lookup[track])).GetPos(id);
            }
            return -1;
        }

        /// <summary>
        /// The key test runs on the calling thread, then the length is fetched synchronously on the
        /// UI thread; -1 means no track.
        /// </summary>
        internal double GetLength(uint track, Guid id)
        {
            if (lookup.ContainsKey(track))
            {
                return (double)this.Dispatcher.Invoke(new GetDoubleDelegate(() =>
                {
                    return ((Track)(lookup[track])).GetLength(id);
                }));
            }
            else
            {
                return -1;
            }
        }

        internal int GetFrameCount(uint track, Guid id)
        {
            if (lookup.ContainsKey(track))
            {
                // Invoke returns a boxed double, so it is unboxed as double before truncation to
                // int; for example 250.9 becomes 250.
                return (int)(double)this.Dispatcher.Invoke(new GetDoubleDelegate(() =>
                {
                    return ((Track)(lookup[track])).GetFramecount(id);
                }));
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Builds the stage matrix as scale, then rotate, then translate, each appended after the
        /// last. Rotation is in degrees about the centre of the scaled window. The translation is a
        /// fraction of the window size, so transformX 0.1 on a 1000-pixel-wide window moves the
        /// stage 100 pixels right.
        /// </summary>
        internal void StageSettings(double rotate,double screwX,double screwY,double scaleX,double scaleY,double transformX,double transformY)
        {

            this.Dispatcher.Invoke(new Action(() =>
            {
                Matrix m = new Matrix(1,0, 0,1, 0, 0);
                m.Scale(scaleX, scaleY);
                m.RotateAt(rotate, this.ActualWidth*scaleX / 2.0, this.ActualHeight*scaleY / 2.0);
                m.Translate(transformX * this.ActualWidth, this.ActualHeight * transformY);
                myMatrixTransform.Matrix=m;
            }));
        }

        /// <summary>
        /// Disabling only zeroes the thickness; the white brush stays for the next enable.
        /// </summary>
        internal void ShowBorder(bool enabled)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (enabled)
                {

                    stageBorder.BorderBrush = new SolidColorBrush(Colors.White); ;
                    stageBorder.BorderThickness = new Thickness(4);
                }
                else
                {
                    stageBorder.BorderThickness = new Thickness(0);
                }
            }));

        }

        /// <summary>
        /// Queued at Send, the highest dispatcher priority, so it runs before other pending work on
        /// the UI thread.
        /// </summary>
        internal void CheckTime(uint track, Guid id, uint posMS,int diffMS)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lookup.ContainsKey(track))
                {
                    ((Track)(lookup[track])).CheckTime(id, posMS, diffMS);
                }
            }),DispatcherPriority.Send);
        }

        /// <summary>
        /// Position is saved only for the bordered window style, so other styles do not overwrite
        /// the stored location.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            if (this.WindowStyle == WindowStyle.SingleBorderWindow)
            {
                Settings.WinPosX = (int)this.Left;
                Settings.WinPosY = (int)this.Top;
            }
        }

        /// <summary>
        /// Rebuilds every size-derived value from the canvas rather than the window.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            sizeX = canvas.ActualWidth;
            sizeY = canvas.ActualHeight;

            // ratio is width over height and offset is (width - height) / 2. For 1600 x 900, ratio
            // is about 1.778 and offset 350, which gives laser y the same scale as x and centres
            // it vertically.
            ratio = canvas.ActualWidth / canvas.ActualHeight;

            offset = (canvas.ActualHeight * ratio - canvas.ActualHeight) / 2.0;
            bounds = new PathFigure();
            bounds.StartPoint = new Point(0, 0);
            bounds.Segments.Add(new LineSegment(new Point(0, 1 * sizeY), false));
            bounds.Segments.Add(new LineSegment(new Point(1 * sizeX, 1 * sizeY), false));
            bounds.Segments.Add(new LineSegment(new Point(1 * sizeX, 0), false));
            bounds.IsFilled = true;
            bounds.IsClosed = true;
            invbounds = new PathFigure();
            invbounds.StartPoint = new Point(1, 1);
            invbounds.Segments.Add(new LineSegment(new Point(1, 1 * sizeY - 1), false));
            invbounds.Segments.Add(new LineSegment(new Point(1 * sizeX - 1, 1 * sizeY - 1), false));
            invbounds.Segments.Add(new LineSegment(new Point(1 * sizeX - 1, 1), false));
            invbounds.IsFilled = true;
            invbounds.IsClosed = true;


            // Every canvas child other than musicPanel is treated as a Track and resized to the
            // canvas.
            foreach (FrameworkElement tr in canvas.Children)
            {
                if (tr != musicPanel)
                {
                    tr.Width = canvas.ActualWidth;
                    tr.Height = canvas.ActualHeight;
                    ((Track)tr).SizeChange(e, canvas, bounds);
                }
            }

            if (this.WindowStyle == WindowStyle.SingleBorderWindow)
            {
                Settings.WinPosX = (int)this.Left;
                Settings.WinPosY = (int)this.Top;
                // Zero or negative sizes are not saved.
                if((int)(this.Width)>0) Settings.WinSizeX = (int)(this.Width);
                if((int)(this.Height)>0) Settings.WinSizeY = (int)(this.Height);
            }


        }

        

        #region DateAccess

        /// <summary>
        /// Always permits the move.
        /// </summary>
        internal bool CheckDragVideo(uint track, uint newtrack)
        {
            return true;
        }

        /// <summary>
        /// Moves clip id from track mask1 to track mask2, creating mask2 first when needed,
        /// synchronously on the UI thread. If mask1 is missing nothing moves, but mask2 still
        /// exists and is resized.
        /// </summary>
        internal void DragVideo(uint mask1, Guid id, uint mask2)
        {

            this.Dispatcher.Invoke(new Action(() =>
            {

                if (!lookup.ContainsKey(mask2))
                {
                    Track tr = new Track(mask2);
                    tr.musicPanel = musicPanel;
                    tr.Width = this.ActualWidth;
                    tr.Height = this.ActualHeight;
                    tr.Visibility = Visibility.Hidden;
                    tr.RenderTransform = null;
                    canvas.Children.Add(tr);
                    tr.SetValue(Canvas.ZIndexProperty, (int)(mask2 >> 1));
                    tr.SetValue(Canvas.TopProperty, (double)(0));
                    tr.SetValue(Canvas.LeftProperty, (double)(0));
                    lookup.Add(mask2, tr);
                    tr.transformData = new TransformData();
                    tr.SizeChange(canvas, bounds);
                }

                if (lookup.ContainsKey(mask1))
                {
                    ((Track)(lookup[mask1])).MoveItemTo(id, (Track)(lookup[mask2]));
                }
                ((Track)(lookup[mask2])).SizeChange(canvas, bounds);
            }));


        }
        #endregion


        /// <summary>
        /// trackMask is not used; the flag applies to every keying track.
        /// </summary>
        internal void InvertKeying(uint trackMask, bool invert)
        {
            notInverted = !invert;
        }

        /// <summary>
        /// Height over width of the border, for example 1080 / 1920 = 0.5625 for a 1920 x 1080
        /// stage.
        /// </summary>
        internal double GetAspectRatio()
        {
            return stageBorder.ActualHeight / stageBorder.ActualWidth;
        }

        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Queued: each active track is hidden and stopped, all flagged props are reset, then the
        /// list is emptied. A track listed twice is stopped twice.
        /// </summary>
        internal void Stop()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (uint track in activeTracks)
                {
                    ((Track)(lookup[track])).Visibility = Visibility.Hidden;
                    ((Track)(lookup[track])).StopVideo();
                }
                ResetAllVideoProps();
                activeTracks.Clear();
            }));
            
        }

        /// <summary>
        /// Set by Pause before its queued work runs, cleared by Resume right after queuing, read by
        /// PlayVideo and reset by Clear.
        /// </summary>
        private bool globalPause = false;
        private double ratio;
        private double offset;
        /// <summary>
        /// Return types for the dispatcher calls in GetLength, GetFrameCount and ReLoadVideo.
        /// </summary>
        public delegate double GetDoubleDelegate();
        public delegate int GetIntDelegate();


        /// <summary>
        /// Active tracks are kept visible while they pause.
        /// </summary>
        internal void Pause()
        {


            globalPause = true;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (uint track in activeTracks)
                {
                    ((FrameworkElement)lookup[track]).Visibility = Visibility.Visible;
                    ((Track)(lookup[track])).PauseVideo();
                }
            }));

        }

        internal void Resume()
        {
           
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (uint track in activeTracks)
                {
                    ((FrameworkElement)lookup[track]).Visibility = Visibility.Visible;
                    ((Track)(lookup[track])).ResumeVideo();
                }
            }));
            // Cleared right after queuing, before the queued resume has run on the UI thread.
            globalPause = false;
        }

        /// <summary>
        /// True only when the track is loaded and holds more than 10 items. Contains on a Hashtable
        /// is the same key test as ContainsKey.
        /// </summary>
        internal bool CheckTrack(uint track)
        {
            return lookup.Contains(track) && ((Track)lookup[track]).Count() > 10;
        }

        /// <summary>
        /// Synchronously tears down every track and resets the stage state on the UI thread.
        /// </summary>
        internal void Clear()
        {

            this.Dispatcher.Invoke(new Action(() =>
            {
                {
                    // Each video lets go of its frames and file before the tracks are dropped.
                    foreach (Track tr in lookup.Values)
                        foreach (FrameworkElement x in tr.Contents.Children)
                            if (x.GetType() == typeof(DynamicsVideo)) ((DynamicsVideo)x).Unload();
                    lookup.Clear();
                    // Each MediaElement in musicPanel loses its source, but the panel itself is
                    // kept.
                    if (musicPanel != null)
                    {
                        foreach (MediaElement m in musicPanel.Children)
                        {
                            m.Source = null;
                        }
                    }
                    // Children.Clear also removes musicPanel, so it is added back as the only
                    // child.
                    canvas.Children.Clear();
                    canvas.Children.Add(musicPanel);
                    // Both lists start empty; the timer keeps running but idles until a track is
                    // keyed again.
                    activeTracks = new List<uint>();
                    keyingTracks = new List<uint>();
                    keyingElement = null;
                    globalPause = false;
                }
            }));

        }




        /// <summary>
        /// Builds the mask from a managed point array instead of the native buffer, with the same
        /// mapping, blank handling, bounds and inversion as dispatcherTimer_Tick, and hands it to
        /// every keying track on the UI thread. An empty array gives only bounds (plus invbounds
        /// when inverted), so a keyed track is fully covered, or left open except its rim.
        /// </summary>
        internal void SetKeyingBuffer(LaserPoint[] p)
        {

            this.Dispatcher.BeginInvoke(new Action(() =>
            {

                int CHECK_VALUE = 0x7FFF;
                double range = 65535;
                PathGeometry myPathGeometry = new PathGeometry();
                myPathGeometry.FillRule = FillRule.EvenOdd;

                PathFigure myPathFigure = new PathFigure();

                if (p.Length > 0)
                {
                    myPathFigure.StartPoint = new Point((p[0].x + CHECK_VALUE) / range * sizeX, (p[0].y + CHECK_VALUE) / range * sizeY * ratio-offset);
                }
                // p.Count() is the LINQ count over the array and equals p.Length.
                for (int i = 1; i < p.Count(); i++)
                {
                    if (p[i].bl == 0x40)//blank
                    {
                        myPathFigure.IsClosed = true;
                        myPathGeometry.Figures.Add(myPathFigure);
                        myPathFigure = new PathFigure();
                        myPathFigure.StartPoint = new Point((p[i].x + CHECK_VALUE) / range * sizeX, (p[i].y + CHECK_VALUE) / range * sizeY * ratio-offset);
                    }
                    else
                    {
                        myPathFigure.Segments.Add(new LineSegment(new Point((p[i].x + CHECK_VALUE) / range * sizeX, (p[i].y + CHECK_VALUE) / range * sizeY * ratio-offset), false));
                    }

                }
                if (myPathFigure.Segments.Count > 0)
                {
                    myPathGeometry.Figures.Add(myPathFigure);
                }
                myPathGeometry.Figures.Add(bounds);
                if (!notInverted)
                {
                    myPathGeometry.Figures.Add(invbounds);
                }

                foreach (uint tTrack in keyingTracks)
                {
                    keyingElement = ((Track)(lookup[tTrack])).keyingElement;
                    if (keyingElement != null)
                    {
                        if (keyingElement.Fill == null||((DrawingBrush)keyingElement.Fill).Drawing==null)
                        {
                            DrawingBrush drawingBrush = new DrawingBrush();
                            GeometryDrawing geometryDrawing = new GeometryDrawing();
                            DrawingGroup drawingGroup = new DrawingGroup();
                            PathGeometry pgClip = new PathGeometry();
                            pgClip.Figures.Add(bounds);
                            drawingGroup.ClipGeometry = pgClip;
                            geometryDrawing.Geometry = myPathGeometry;
                            geometryDrawing.Brush = new SolidColorBrush(Colors.Black);
                            drawingBrush.Stretch = Stretch.None;
                            drawingBrush.AlignmentX = AlignmentX.Left;
                            drawingBrush.AlignmentY = AlignmentY.Top;
                            drawingGroup.Children.Add(geometryDrawing);
                            drawingBrush.Drawing = drawingGroup;
                            keyingElement.Fill = drawingBrush;
                        }
                        else
                        {
                            ((GeometryDrawing)((DrawingGroup)((DrawingBrush)keyingElement.Fill).Drawing).Children[0]).Geometry = myPathGeometry;
                        }
                    }
                }
            }));

        }

        /// <summary>
        /// Returns the thumbnail as BMP file bytes, or a one-byte array holding 0 when the track or
        /// the image is missing, so callers can tell the cases apart by length.
        /// </summary>
        internal byte[] GetThumbnail(uint track, Guid guid, double pos, int height)
        {
            System.Drawing.Image img = null;
            if (lookup.ContainsKey(track))
            {
                img = ((Track)lookup[track]).GetThumbnail(guid, pos, height);
            }
            byte[] res;
            if (img != null)
            {
                using (var ms = new MemoryStream())
                {
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    res = ms.ToArray();

                }
            }
            else
            {
                return new byte[1];
            }
            return res;
        }

        /// <summary>
        /// Returns the handle of the application's main window, which need not be this stage. The
        /// helper is created once and cached, and its Handle is IntPtr.Zero until that window has a
        /// native handle.
        /// </summary>
        internal IntPtr GetHandle()
        {
            if (hlp == null)
            {
                hlp = new WindowInteropHelper(System.Windows.Application.Current.MainWindow);
            }
            return hlp.Handle;
        }
    
        private WindowInteropHelper hlp;
        
        /// <summary>
        /// Cdecl delegate types for native functions. The Get...Proc methods wrap a raw function
        /// pointer, which must match this signature.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int displaygetpreviewbuffercntDel(int sc, IntPtr count);
        public displaygetpreviewbuffercntDel GetDisplaygetpreviewbuffercntProc(IntPtr rawPtr)
        {
            return (displaygetpreviewbuffercntDel)Marshal.GetDelegateForFunctionPointer(rawPtr, typeof(displaygetpreviewbuffercntDel));
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int displaygetpreviewbuffervectorDel(int sc, int index, IntPtr x, IntPtr y, IntPtr blank, IntPtr r, IntPtr g, IntPtr b);
        public displaygetpreviewbuffervectorDel GetDisplaygetpreviewbuffervectorDelProc(IntPtr rawPtr)
        {
            return (displaygetpreviewbuffervectorDel)Marshal.GetDelegateForFunctionPointer(rawPtr, typeof(displaygetpreviewbuffervectorDel));
        }

        /// <summary>
        /// Read by the timer tick; routing is passed to both getters as their sc argument.
        /// </summary>
        private displaygetpreviewbuffercntDel getCount;
        private displaygetpreviewbuffervectorDel getVector;
        private int routing;

        /// <summary>
        /// Lets the window close, then queues application shutdown after a 500 ms sleep, which
        /// blocks the application dispatcher's thread for that time.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                System.Threading.Thread.Sleep(500);
                System.Windows.Application.Current.Shutdown();
            }));
        }

        internal void ResetPreview()
        {
           
        }

        internal void SetPreviewBuffer(LaserPoint[] p)
        {
        }

        bool LaserKeyEnabled = false;
    }
}
