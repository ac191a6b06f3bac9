/*
 * Runs the platform management service as a console process. The constructor creates the shared
 * data folder and the log handler, opens the activity manager host with its request, subscription
 * and event subscription endpoints, and then opens the recent hardware manager host. Main keeps
 * both running until Enter is pressed, and Dispose shuts them down in reverse order before
 * disposing the log handler.
 */
using System;
using System.IO;
using System.ServiceModel;
using torneTec.PlatformManagement.Service.Access;
using torneTec.PlatformManagement.Service.Contracts;

namespace torneTec.PlatformManagement.Service
{
    /// <summary>
    /// The start: creates the activity manager and the recent hardware manager and hosts them on net.tcp.
    /// </summary>
    public sealed class Program : IDisposable
    {
        private ServiceLogHandler logHandler;
        private ServiceHost activityManagerHost;
        private RecentHardwareManager recentHardwareManager;
        private ServiceHost recentHardwareManagerHost;

        public static void Main()
        {
            // Leaving the using block closes the hosts also when reading the console throws.
            using (new Program())
            {
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }

        public Program()
        {
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // CommonApplicationData is shared by all users; CreateDirectory does nothing when the
            // folder exists.
            Directory.CreateDirectory(Path.Combine(appDataFolder, @"torneTec\PlatformManagement"));

            this.logHandler = new ServiceLogHandler();

            // The endpoints of one host share its port through one binding.
            NetTcpBinding activityManagerBinding = new NetTcpBinding();
            // The host serves this one ActivityManager instance for every call and endpoint.
            this.activityManagerHost = new ServiceHost(new ActivityManager(this.logHandler.CreateLogger(typeof(ActivityManager))));
            this.activityManagerHost.AddServiceEndpoint(typeof(IActivityManager), activityManagerBinding, AddressHelper.ActivityManagerAddress);
            this.activityManagerHost.AddServiceEndpoint(typeof(IPmServiceSubscription), activityManagerBinding, AddressHelper.ActivityManagerSubscriptionAddress);
            this.activityManagerHost.AddServiceEndpoint(typeof(IPmServiceEventSubscription), activityManagerBinding, AddressHelper.ActivityManagerEventSubscriptionAddress);
            this.activityManagerHost.Open();

            // The recent hardware manager subscribes to the activity manager, whose host is open now.
            NetTcpBinding recentHardwareManagerBinding = new NetTcpBinding();
            this.recentHardwareManager = new RecentHardwareManager(this.logHandler.CreateLogger(typeof(RecentHardwareManager)));
            this.recentHardwareManagerHost = new ServiceHost(this.recentHardwareManager);
            this.recentHardwareManagerHost.AddServiceEndpoint(typeof(IRecentHardwareManager), recentHardwareManagerBinding, AddressHelper.RecentHardwareManagerAddress);
            this.recentHardwareManagerHost.AddServiceEndpoint(typeof(IPmServiceSubscription), recentHardwareManagerBinding, AddressHelper.RecentHardwareManagerSubscriptionAddress);
            this.recentHardwareManagerHost.Open();
        }

        public void Dispose()
        {
            // Reverse of the opening order: the recent hardware manager and its host go first, the
            // activity manager host it subscribed to goes last.
            this.recentHardwareManager.Dispose();
            this.recentHardwareManagerHost.Close();
            this.activityManagerHost.Close();
            ((IDisposable)this.logHandler).Dispose();
        }
    }
}
