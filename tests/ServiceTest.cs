using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using torneTec.PlatformManagement.Service.Access;
using torneTec.PlatformManagement.Service.Contracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torneTec.PlatformManagement.Service.Tests
{
    /// <summary>
    /// Starts the program's services for a test and calls them over net.tcp, as a client program does.
    /// </summary>
    public abstract class ServiceTest : IDisposable
    {
        protected static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"torneTec\PlatformManagement");
        protected static readonly string RecentHardwareFile = Path.Combine(DataFolder, "RecentHardware.xml");
        protected static readonly string LogFile = Path.Combine(DataFolder, "torneTec.PmServices.log");

        private readonly List<ICommunicationObject> factories = new List<ICommunicationObject>();
        private readonly Dictionary<string, object> channels = new Dictionary<string, object>();
        private readonly List<TestClient> clients = new List<TestClient>();
        private Program program;

        /// <summary>
        /// Closes the sockets of connections that Mono's listener lost, so that the calls waiting on them fail
        /// (even in Open, which has no timeout) and the test runs once more.
        /// </summary>
        private static readonly Timer lostConnectionCollector = new Timer(state =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }, null, 3000, 3000);

        protected ServiceTest()
        {
            if (File.Exists(RecentHardwareFile))
            {
                File.Delete(RecentHardwareFile);
            }
            this.program = new Program();
        }

        /// <summary>
        /// The channel to the address, created at its first use: under Mono a channel connects when it is created,
        /// and the service reads its connections in turn, so a channel that is created and not used holds up the others.
        /// </summary>
        protected T Channel<T>(string address)
        {
            object channel;
            if (!this.channels.TryGetValue(address, out channel))
            {
                ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(), address);
                this.factories.Add(factory);
                channel = factory.CreateChannel();
                this.channels.Add(address, channel);
            }
            return (T)channel;
        }

        protected TestClient Client(string name, int port, AddressHelper.EnpointAddressType endpoint)
        {
            TestClient client = new TestClient(name, port, endpoint);
            this.clients.Add(client);
            return client;
        }

        protected void Stop()
        {
            this.factories.ForEach(factory => factory.Abort());

            // Under Mono, a connection made while the listener closes the aborted sessions is lost.
            Thread.Sleep(200);
            this.program.Dispose();
            this.program = null;
            this.factories.Clear();
            this.channels.Clear();
        }

        protected void Start()
        {
            this.program = new Program();
        }

        protected void Restart()
        {
            Stop();
            Start();
        }

        public void Dispose()
        {
            if (null != this.program)
            {
                Stop();
            }
            this.clients.ForEach(client => client.Dispose());
        }
    }

    /// <summary>
    /// A client program's callback services: records each call it receives.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class TestClient : IActivityManagerCallbackService, IActivityManagerEvents, IRecentHardwareCallbackService, IDisposable
    {
        private static readonly Dictionary<AddressHelper.EnpointAddressType, Type> contracts = new Dictionary<AddressHelper.EnpointAddressType, Type>
        {
            { AddressHelper.EnpointAddressType.ActivityManagerService, typeof(IActivityManagerCallbackService) },
            { AddressHelper.EnpointAddressType.ActivityManagerEvents, typeof(IActivityManagerEvents) },
            { AddressHelper.EnpointAddressType.RecentHardwareManagerCallbackService, typeof(IRecentHardwareCallbackService) },
        };

        private readonly ServiceHost host;
        private readonly BlockingCollection<string> calls = new BlockingCollection<string>();

        public TestClient(string name, int port, AddressHelper.EnpointAddressType endpoint)
        {
            this.Info = new ClientInfo
            {
                Name = name,
                BaseAddress = string.Format("net.tcp://localhost:{0}/{1}", port, name),
                EndpointAddress = AddressHelper.GetEndpointAddress(endpoint),
                ProcessID = Process.GetCurrentProcess().Id,
            };
            this.host = new ServiceHost(this);
            this.host.AddServiceEndpoint(contracts[endpoint], new NetTcpBinding(), this.Info.BaseAddress + "/" + this.Info.EndpointAddress);
            this.host.Open();
        }

        public ClientInfo Info { get; private set; }

        /// <summary>
        /// The next call received within the time, or null.
        /// </summary>
        public string Next(int milliseconds = 10000)
        {
            string call;
            return this.calls.TryTake(out call, milliseconds) ? call : null;
        }

        private void Record(string call)
        {
            this.calls.Add(call);

            // The pause that the program's own callback service makes under Mono.
            Thread.Sleep(10);
        }

        public void ActivityStarting(ActivityInfo activityInfo)
        {
            Record("ActivityStarting " + activityInfo.ID);
        }

        public void ActivityCompleted(ActivityInfo activityInfo)
        {
            Record("ActivityCompleted " + activityInfo.ID);
        }

        public void ActivityCanceled(ActivityInfo activityInfo)
        {
            Record("ActivityCanceled " + activityInfo.ID);
        }

        public void RecentHardwareChanged(RecentHardwareInfo info)
        {
            Func<List<PlatformRegisterInfo>, string> names = items => string.Join(",", items.Select(item => item.Name));
            Record(string.Format("added {0}; changed {1}; removed {2}", names(info.Added), names(info.Changed), names(info.Removed)));
        }

        public void Dispose()
        {
            if (this.host.State == CommunicationState.Opened)
            {
                this.host.Close();
            }
        }
    }
}
