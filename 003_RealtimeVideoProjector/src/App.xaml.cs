/*
 * At startup it initialises and shows the stage, then opens a WCF ServiceHost for
 * RealtimeVideoProjectorService and hands it to Base. A failure to open the host is shown in a
 * message box and startup carries on. A low-priority background thread then checks once a second
 * whether the process named RealTime has exited, and shuts the application down on the UI thread
 * when it has. If no such process is running at startup, nothing is watched.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Windows;


namespace RealtimeVideoProjector
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private ServiceHost serviceHost = null;
        public App()
            : base()
        {

        }

        private void Application_Startup(object sender, StartupEventArgs ea)
        {
            Base.StageInit();
            Base.StageShow();

            try
            {
                serviceHost = new ServiceHost(typeof(RealtimeVideoProjectorService));
                serviceHost.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString() + Environment.NewLine + ex.StackTrace);
            }
            // Base gets null if the constructor threw, or the unopened host if Open threw.
            Base.serviceHost = serviceHost;

            th = new Thread(
                 new ThreadStart(
                 delegate() 
                 {
                     // With no controller process running there is nothing to watch. Only the
                     // first match is watched, polled once a second.
                     System.Diagnostics.Process[] runninginstance = System.Diagnostics.Process.GetProcessesByName("RealTime");
                     if (runninginstance.Length == 0)
                         return;
                     System.Diagnostics.Process realtime = runninginstance[0];
                     while (true) 
                     {
                         if (realtime.HasExited)
                         {
                             // Shutdown must run on the UI thread, so the watcher thread marshals
                             // it through the dispatcher.
                             App.Current.Dispatcher.Invoke((Action)(delegate()
                             {
                                 App.Current.Shutdown();
                             }));
                         }
                         Thread.Sleep(1000);
                     }

                 }

                     ));
            th.Priority = ThreadPriority.Lowest;
            th.IsBackground =true;
            th.Start();
        }
        Thread th;
    }
}
