/*
 * Keeps a hardware list persisted in one file under the machine-wide application data folder,
 * serves reads and changes of it to clients, and pushes each change seen on that file to every
 * subscribed client's callback endpoint. The constructor loads the list, starts watching the file
 * and tries to subscribe to the activity manager. While that subscription holds, a file change is
 * published only when no activity is listed, and the broadcast runs inside an activity of its own.
 * Every call that reaches the controller switches file watching off while it runs and restores the
 * previous state afterwards. Activity start switches watching off, and completion or cancellation
 * switches it back on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using torneTec.PlatformManagement.Service.Access;
using Svc = torneTec.PlatformManagement.Service;
using torneTec.PlatformManagement.Service.Contracts;
using System;
using torneTec.PlatformManagement.Service.Access.RecentHardware;
using System.Threading.Tasks;

namespace torneTec.PlatformManagement.Service
{
    /// <summary>
    /// WCF creates one instance and lets only one service call run on it at a time, so service
    /// calls never touch registeredClients or the controller concurrently.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public sealed class RecentHardwareManager : SubscriptionService, IRecentHardwareManager, IDisposable
    {
        /// <summary>
        /// Subscribed clients. SubscriptionService fills and empties this list through AddClient
        /// and RemoveClient, and OnRecentHardwareChanged reads it directly to publish.
        /// </summary>
        private List<ClientToken> registeredClients;
        /// <summary>
        /// Holds the hardware list and its file watching. Every item, serialize and watching
        /// operation below goes through it.
        /// </summary>
        private Svc.Access.RecentHardware.RecentHardwareController recentHardware;
        /// <summary>
        /// Null when subscribing to the activity manager failed or after Dispose. Every use checks
        /// for null and then carries on without activities.
        /// </summary>
        private Svc.Access.ActivityManagerAccess activityManagerAccess;
        private bool disposed = false;
        /// <summary>
        /// Identity of this service towards the activity manager. It is also the Owner of the
        /// activity requested for each broadcast.
        /// </summary>
        private ClientInfo clientInfo;

        /// <summary>
        /// The controller is loaded before the change handler is attached, so the initial read
        /// cannot trigger a broadcast. If subscribing to the activity manager fails, the
        /// constructor returns early with activityManagerAccess null, and the service keeps working
        /// without activity checks.
        /// </summary>
        public RecentHardwareManager(IServiceLogger logger)
            :
            base(logger)
        {
            this.registeredClients = new List<ClientToken>();

            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The file sits in a fixed subfolder of the common application data folder, so all
            // users of the machine share one list.
            string defaultFileName = Path.Combine(appDataFolder, @"torneTec\PlatformManagement", "RecentHardware.xml");

            // The controller accepts several files. Only the default file is passed here.
            string[] serialzeFiles = new string[] { defaultFileName };

            // call controller to read recent hardware list
            this.recentHardware = new RecentHardwareController(new HostConfigFactory(), serialzeFiles);
            this.recentHardware.Initialize();

            this.recentHardware.RecentHardwareChanged += recentHardware_RecentHardwareChanged;

            // Enable wathing on recentHardware file
            this.recentHardware.EnableRecentHardwareWatching(true);

            #region Subscribe at ActivityManagerService

            this.clientInfo = new ClientInfo();
            this.clientInfo.Name = "RecentHardwareManager";
            this.activityManagerAccess = new ActivityManagerAccess(clientInfo);

            // On failure the access object is disposed and dropped. Returning here skips attaching
            // the activity handlers, so watching then stays on except inside the helper scopes.
            if (!this.activityManagerAccess.Subscribe())
            {
                this.activityManagerAccess.Dispose();
                this.activityManagerAccess = null;
                return;
            }


            // register events
            this.activityManagerAccess.ActivityStarting += new EventHandler<ActivityEventArgs>(activityManagerAccess_ActivityStarting);
            // Completion and cancellation both turn watching back on, so an aborted activity does
            // not leave the file unwatched.
            this.activityManagerAccess.ActivityCompleted += new EventHandler<ActivityEventArgs>(activityManagerAccess_ActivityCompleted);
            this.activityManagerAccess.ActivityCanceled += new EventHandler<ActivityEventArgs>(activityManagerAccess_ActivityCanceled);
            #endregion
        }

        /// <summary>
        /// Runs when the watched file changes. It copies the added, changed and removed sets into
        /// the contract type and publishes them to all clients, because the client argument is
        /// null. When CheckActivities returns false, this change is not published from here.
        /// </summary>
        void recentHardware_RecentHardwareChanged(object sender, RecentHardwareEventArgs e)
        {
            if (CheckActivities())
            {
                // publish RecentHardware 
                RecentHardwareInfo hardwareInfo = new RecentHardwareInfo();

                hardwareInfo.Added = e.Added;
                hardwareInfo.Changed = e.Changed;
                hardwareInfo.Removed = e.Removed;

                this.OnRecentHardwareChanged(null, hardwareInfo);
            }
        }

        /// <summary>
        /// Null tokens are ignored. Duplicates are not checked here, because Subscribe gives each
        /// token a fresh ID.
        /// </summary>
        protected override void AddClient(Svc.Contracts.ClientToken client)
        {
            if (client != null)
            {
                this.registeredClients.Add(client);
            }
        }

        protected override IEnumerable<Svc.Contracts.ClientToken> GetClients()
        {
            // Returns a copy, so callers such as GetFaultedClients can enumerate it while entries
            // are removed from the original.
            return new List<Svc.Contracts.ClientToken>(this.registeredClients);
        }

        protected override void RemoveClient(Svc.Contracts.ClientToken client)
        {
            if (null != client)
            {
                // List.Remove uses ClientToken's own equality, not the ID comparer. Unregister
                // passes the token instance found through GetClientToken, which is the stored
                // instance.
                registeredClients.Remove(client);
            }
        }

        protected override string EndpointAddress
        {
            get
            {
                // Yields the enum member's name, "RecentHardwareManagerCallbackService". Subscribe
                // rejects any ClientInfo whose EndpointAddress differs from it.
                return Enum.GetName(typeof(AddressHelper.EnpointAddressType), AddressHelper.EnpointAddressType.RecentHardwareManagerCallbackService);
            }
        }

        /// <summary>
        /// Returns true when there is no activity manager. It also returns true when the manager
        /// lists no activities, since the predicate accepts every activity. It returns false when
        /// any activity is listed or when the query throws, so a failing activity manager blocks
        /// publishing.
        /// </summary>
        private bool CheckActivities()
        {
            bool result = false;

            // no check = true, otherwise wait until activity is finished (by event activityManagerAccess_ActivityCompleted)
            if (null != this.activityManagerAccess)
            {
                try
                {
                    // check if there is a running activity

                    ICollection<ActivityInfo> activities = new List<ActivityInfo>(activityManagerAccess.GetActivities(ai => true));

                    // With one listed activity, Any() is true and the result is false.
                    result = !(activities.Any());
                }
                catch (Exception Ex)
                {
                    this.LogWarning(Ex.Message);
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Throws a RecentHardwareFault.
        /// </summary>
        /// <param name="message">Description</param>
        private void ThrowRecentHardwareFault(string message)
        {
            // Callers invoke this inside catch blocks and rely on it always throwing. WCF hands
            // the typed fault to the caller.
            RecentHardwareFault recentHardwareFault = new RecentHardwareFault();

            recentHardwareFault.Message = message;

            throw new FaultException<RecentHardwareFault>(recentHardwareFault);
        }

        /// <summary>
        /// Wraps the broadcast in an UpdateRecentHardware activity: request it, start it, notify
        /// clients, then complete it. A non-null client is the sender and is skipped; null notifies
        /// everyone. Without an activity manager both checks short-circuit and the token stays
        /// null.
        /// </summary>
        private void OnRecentHardwareChanged(ClientToken client, RecentHardwareInfo info)
        {
            var activityInfo = new ActivityInfo();

            activityInfo.Description = "Update RecentHardware";
            activityInfo.ID = (int)Activity.UpdateRecentHardware;
            activityInfo.Owner = this.clientInfo;

            // without the activity manager the change is published without activity (as CheckActivities allows it)
            ActivityToken token = null;
            // Failing to request or to start the activity logs the failure and skips publishing.
            // CompleteActivity is reached only after a successful start.
            if (null == this.activityManagerAccess || this.activityManagerAccess.RequestActivity(activityInfo, out token))
            {
                if (null == this.activityManagerAccess || this.activityManagerAccess.StartActivity(token))
                {
                    try
                    {
                        var comparer = new ClientTokenComparer();

                        var tasks = new List<Task>();
                        foreach (var item in this.registeredClients)
                        {
                            // Compared by ID, so a different token instance with the sender's ID
                            // is also skipped.
                            if (client == null || !comparer.Equals(item, client))
                            {
                                // One task per client keeps a slow or unreachable client from
                                // holding up the others. The token and info travel as the task's
                                // state object.
                                tasks.Add(
                                    Task.Factory.StartNew(
                                        this.PublishRecentHardwareChanged,
                                        new KeyValuePair<ClientToken, RecentHardwareInfo>(item, info)));
                            }

                         }
                        
                        // Waits until every client has been tried. PublishRecentHardwareChanged
                        // catches its own exceptions, so this catch mainly covers failures in the
                        // loop itself.
                        Task.WaitAll(tasks.ToArray());
                    }
                    catch (Exception ex)
                    {
                        this.LogInfo(ex.Message);
                    }
                    finally
                    {
                        if (null != this.activityManagerAccess)
                        {
                            // Runs even when publishing threw, so the activity is not left open.
                            this.activityManagerAccess.CompleteActivity(token);
                        }
                    }
                }
                else
                {
                    this.LogInfo("Could not start activity 'Update RecentHardware'");
                }
            }
            else
            {
                this.LogInfo("Could not start activity 'Update RecentHardware'");
            }

        }

        /// <summary>
        /// Runs on a pool thread for one client. The endpoint is built as
        /// "BaseAddress/EndpointAddress", so "base" and "ep" give "base/ep". A new NetTcp channel
        /// is opened for each call. All errors are logged as info and swallowed, so one failing
        /// client never faults its task.
        /// </summary>
        private void PublishRecentHardwareChanged(object taskInfo)
        {
            try
            {
                var keyValue = (KeyValuePair<ClientToken, RecentHardwareInfo>)taskInfo;

                var endpoint = string.Format("{0}/{1}", keyValue.Key.ClientInfo.BaseAddress, keyValue.Key.ClientInfo.EndpointAddress);

                //Create a callback channel for the registered client.
                IRecentHardwareCallbackService channel = ChannelFactory<IRecentHardwareCallbackService>.CreateChannel(new NetTcpBinding(), new EndpointAddress(endpoint));

                if (null != channel)
                {
                    try
                    {
                        (channel as System.ServiceModel.ICommunicationObject).Open();
                        channel.RecentHardwareChanged(keyValue.Value);
                    }
                    finally
                    {
                        // Aborts instead of closing when the call faulted the channel.
                        CloseChannel(channel as System.ServiceModel.ICommunicationObject);
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogInfo(ex.Message);
            }
        }

        /// <summary>
        /// A null or empty list does nothing and logs nothing. Any failure is logged and turned
        /// into a RecentHardwareFault. The client must be non-null, because its name goes into both
        /// the log and the fault message.
        /// </summary>
        public void AddItems(ClientToken client, System.Collections.Generic.IEnumerable<Svc.Contracts.PlatformRegisterInfo> registerInfos)
        {
            try
            {
                // turn off watching
                using (new RecentHardwareWatchingHelper(this.recentHardware))
                {
                    // The helper records the watching state before switching it off, and restores
                    // that state rather than plain "on". A call made during an activity therefore
                    // leaves watching off.
                    if (registerInfos != null && registerInfos.Any())
                    {
                        this.recentHardware.AddItems(registerInfos);
                        this.LogInfo(string.Format("Client {0} added {1} items to recent hardware configuration", client.ClientInfo.Name, registerInfos.Count()));
                    }
                }
    
            }
            catch (Exception ex)
            {
                this.LogInfo(ex.Message);

                this.ThrowRecentHardwareFault(string.Format("Adding items to recent platform configuration by client {0} caused an error", client.ClientInfo.Name));
            }
        }

        /// <summary>
        /// Reads the list from the given path through a StreamReader. A missing or unreadable file
        /// becomes a fault that names the path.
        /// </summary>
        public void Deserialize(string path)
        {
            try
            {
                // turn off watching
                using (new RecentHardwareWatchingHelper(this.recentHardware))
                {
                    using (StreamReader strWriter = new StreamReader(path))
                    {
                        this.recentHardware.Deserialize(strWriter);
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogInfo(ex.Message);

                this.ThrowRecentHardwareFault(string.Format("Deserializing recent platform configuration from {0} caused an error", path));
            }
        }

        public System.Collections.Generic.IEnumerable<PlatformRegisterInfo> GetItems(System.Collections.Generic.IEnumerable<string> platformTypeFilter, bool includePeripherals)
        {
            IEnumerable<PlatformRegisterInfo> registerInfo = null;

            try
            {
                // turn off watching
                using (new RecentHardwareWatchingHelper(this.recentHardware))
                {
                    // The filter and flag go to the controller unchanged. Even this read runs with
                    // watching off. After a failure the fault is thrown, so the return below is
                    // reached only on success.
                    registerInfo = this.recentHardware.GetItems(platformTypeFilter, includePeripherals);
                }
            }
            catch (Exception ex)
            {
                this.LogInfo(ex.Message);

                this.ThrowRecentHardwareFault("Gtting items from recent platform configuration caused an error");
            }

            return registerInfo;
        }

        public void RemoveItems(ClientToken client, System.Collections.Generic.IEnumerable<Svc.Contracts.PlatformRegisterInfo> registerInfos)
        {
            try
            {
                // turn off watching
                if (registerInfos != null && registerInfos.Any())
                {
                    using (new RecentHardwareWatchingHelper(this.recentHardware))
                    {
                        this.recentHardware.RemoveItems(registerInfos);
                        this.LogInfo(string.Format("Client {0} removed {1} items from recent platform configuration", client.ClientInfo.Name, registerInfos.Count()));
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogInfo(ex.Message);

                this.ThrowRecentHardwareFault(string.Format("Removing items from recent platform configuration by client {0} caused an error", client.ClientInfo.Name));
            }
        }

        public void Serialize(string path)
        {
            try
            {
                // turn off watching
                using (new RecentHardwareWatchingHelper(this.recentHardware))
                {
                    // This StreamWriter constructor creates the file or overwrites an existing one
                    // at the path.
                    using (StreamWriter strWriter = new StreamWriter(path))
                    {
                        this.recentHardware.Serialze(strWriter);
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogInfo(ex.Message);

                this.ThrowRecentHardwareFault(string.Format("Serializing recent platform configuration at {0} caused an error", path));
            }
        }

        public void UpdateItems(ClientToken client, System.Collections.Generic.IEnumerable<Svc.Contracts.PlatformRegisterInfo> registerInfos)
        {
            try
            {
                // turn off watching
                if (registerInfos != null && registerInfos.Any())
                {
                    using (new RecentHardwareWatchingHelper(this.recentHardware))
                    {
                        this.recentHardware.UpdateItems(registerInfos);
                        this.LogInfo(string.Format("Client {0} has updated {1} items in recent platform configuration", client.ClientInfo.Name, registerInfos.Count()));
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogInfo(ex.Message);

                this.ThrowRecentHardwareFault(string.Format("Udating items in recent platform configuration by client {0} caused an error", client.ClientInfo.Name));
            }
        }

        /// <summary>
        /// Disables recent hardware file watching
        /// </summary>
        private void activityManagerAccess_ActivityStarting(object sender, Svc.Access.ActivityEventArgs e)
        {
            // disable wathing on recentHardware file
            this.recentHardware.EnableRecentHardwareWatching(false);
        }

        /// <summary>
        /// Re-enables watching when an activity ends, matching ActivityStarting, which disables it.
        /// </summary>
        private void activityManagerAccess_ActivityCompleted(object sender, Svc.Access.ActivityEventArgs e)
        {
            // enable wathing on recentHardware file
            this.recentHardware.EnableRecentHardwareWatching(true);
        }

        private void activityManagerAccess_ActivityCanceled(object sender, Svc.Access.ActivityEventArgs e)
        {
            // enable wathing on recentHardware file
            this.recentHardware.EnableRecentHardwareWatching(true);
        }

        /// <summary>
        /// Dipose this instance
        /// </summary>
        public void Dispose()
        {
            // The flag makes a second call do nothing. Watching is stopped and the change handler
            // detached first, so no broadcast starts while the activity manager link is torn down.
            if (!this.disposed)
            {

                this.recentHardware.EnableRecentHardwareWatching(false);
                this.recentHardware.RecentHardwareChanged -= recentHardware_RecentHardwareChanged;

                #region Dispose ActivityManagerAccess


                if (this.activityManagerAccess != null)
                {
                    // Removing through a new delegate works because delegates compare equal when
                    // target and method match.
                    this.activityManagerAccess.ActivityStarting -= new EventHandler<Svc.Access.ActivityEventArgs>(activityManagerAccess_ActivityStarting);
                    this.activityManagerAccess.ActivityCompleted -= new EventHandler<Svc.Access.ActivityEventArgs>(activityManagerAccess_ActivityCompleted);
                    this.activityManagerAccess.ActivityCanceled -= new EventHandler<Svc.Access.ActivityEventArgs>(activityManagerAccess_ActivityCanceled);

                    // Unsubscribes before disposing, so the activity manager drops this client.
                    this.activityManagerAccess.Unsubscribe();
                    this.activityManagerAccess.Dispose();
                    this.activityManagerAccess = null;
                }
                #endregion

                this.disposed = true;
            }
        }

        /// <summary>
        /// A disposable class that handles the file watching on recent hardware file
        /// </summary>
        internal class RecentHardwareWatchingHelper : IDisposable
        {
            /// <summary>
            /// Scope object: construction records the current watching state and switches watching
            /// off, and Dispose restores the recorded state. With watching on: on, then off, then
            /// on again. With watching already off: off, then off. Nested helpers unwind correctly.
            /// </summary>
            private RecentHardwareController recentHardware;
            private bool recentHardwareWatchingEnabled;

            public RecentHardwareWatchingHelper(RecentHardwareController recentHardware)
            {
                // Errors are swallowed, so creating the helper never throws into the service
                // operation.
                try
                {
                    this.recentHardware = recentHardware;
                    this.recentHardwareWatchingEnabled = this.recentHardware.RecentHardwareWatchingEnabled;

                    // disable watching
                    this.recentHardware.EnableRecentHardwareWatching(false);
                }
                catch
                {

                }
            }

            public void Dispose()
            {
                recentHardware.EnableRecentHardwareWatching(recentHardwareWatchingEnabled);
            }
        }
    }
}
