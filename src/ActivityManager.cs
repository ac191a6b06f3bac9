/*
 * Grants, tracks and announces activities for registered clients in a WCF service that runs as one
 * instance handling one call at a time. Clients subscribe with a ClientInfo and get a ClientToken.
 * An activity request is checked against every registered activity for conflicts and stored in
 * Requested state with an increasing ID. The activity then moves to Started, Completed or
 * Canceled. Each state change is pushed over net.tcp to the other registered clients, and removing
 * a client cancels its activities. Failures are logged and returned to the caller as a
 * FaultException<ActivityFault> that lists any conflicting activities.
 */
namespace torneTec.PlatformManagement.Service
{
    using torneTec.PlatformManagement.Service.Access;
    using torneTec.PlatformManagement.Service.Contracts;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Manages the activities requested by the registered clients.
    /// </summary>
    [ServiceBehavior(InstanceContextMode =InstanceContextMode.Single, ConcurrencyMode =ConcurrencyMode.Single)]
    public sealed class ActivityManager : SubscriptionService, 
                                          IPmServiceEventSubscription, IActivityManager
    {
        /// <summary>
        /// All registered clients. Each state change is sent to these clients, and GetClients hands
        /// out a copy of this list.
        /// </summary>
        private List<ClientToken> registeredClients;
        /// <summary>
        /// Activities that are still open, in Requested or Started state. Completing, canceling or
        /// losing the owner removes an entry, and state changes are applied to these stored
        /// instances.
        /// </summary>
        private List<ActivityToken> registeredActivities;
        /// <summary>
        /// Pre-incremented in RequestActivity, so the first granted activity gets ID 1 and the
        /// second gets 2. It is never reset while the instance lives.
        /// </summary>
        private ulong activityCounter;
        /// <summary>
        /// Decides in FindConflicts whether a new request clashes with a registered activity.
        /// </summary>
        private ActivityInfoComparer activityInfoComparer = new ActivityInfoComparer();
        /// <summary>
        /// Used by GetRegisteredActivity to match the token copy a caller sends back to the
        /// instance held in registeredActivities.
        /// </summary>
        private IEqualityComparer<ActivityToken> activityComparer;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActivityManager"/> class.
        /// </summary>
        /// <param name="logger">The <see cref="IServiceLogger"/> implementation.</param>
        public ActivityManager(IServiceLogger logger) : base(logger)
        {
            this.registeredClients = new List<ClientToken>();
            this.registeredActivities = new List<ActivityToken>();
            this.activityCounter = 0;
            this.activityComparer = new ActivityTokenComparer();
        }

        #region private methods
        /// <summary>
        /// Builds "(k1,k2,...)" from the AffectedItems keys for log and fault messages. For keys A
        /// and B it appends "(A," then "B," and trims the last comma, giving "(A,B)". It returns an
        /// empty string for a null info, when CheckAffectedItems is false, or when there are no
        /// items.
        /// </summary>
        private string AffectedItemsAsString(ActivityInfo activityInfo)
        {
            var strBuilder = new System.Text.StringBuilder();
            if (activityInfo != null && activityInfo.CheckAffectedItems && 
                activityInfo.AffectedItems != null && activityInfo.AffectedItems.Count > 0)
            {
                strBuilder.Append("(");
                var keysList = activityInfo.AffectedItems.Keys.ToList();
                keysList.ForEach(item =>
                {
                    strBuilder.Append(item);
                    strBuilder.Append(",");
                });
                // Removes the comma after the last key. This is only reached when Count > 0, so at
                // least one comma is there to remove.
                strBuilder.Remove(strBuilder.Length - 1, 1);
                strBuilder.Append(")");
            }
            return strBuilder.ToString();
        }

        /// <summary>
        /// Null-tolerant overload. The fault paths pass registeredActivity, which is still null
        /// when the lookup failed, and then get an empty string.
        /// </summary>
        private string AffectedItemsAsString(ActivityToken activityToken)
        {
            if (activityToken != null)
            {
                return AffectedItemsAsString(activityToken.ActivityInfo);
            }
            return string.Empty;
        }

        /// <summary>
        /// Wraps one activity in a list so single changes use the same grouping and notification
        /// path as bulk ones.
        /// </summary>
        private void OnActivityStateChanged(ActivityToken activity, ActivityState state)
        {
            var activities = new List<ActivityToken>();
            activities.Add(activity);
            OnActivitiesStateChanged(activities, state);
        }

        /// <summary>
        /// Returns the stored instance rather than the caller's copy, so state and item changes
        /// land in the registry. An unknown token throws a plain Exception, which each public
        /// method's catch turns into an ActivityFault.
        /// </summary>
        private ActivityToken GetRegisteredActivity(ActivityToken activity)
        {
            var result = this.registeredActivities.FirstOrDefault(obj => this.activityComparer.Equals(obj, activity));
            if (result == null)
            {
                throw new System.Exception("The ActivityToken is not registered.");
            }
            return result;
        }

        /// <summary>
        /// Checks the new request against every registered activity, Requested ones included, so an
        /// activity that is granted but not yet started also blocks. The result is an empty list
        /// when nothing conflicts.
        /// </summary>
        private IEnumerable<ActivityToken> FindConflicts(ActivityInfo newActivity)
        {
            var conflictingActivities = new List<ActivityToken>();
            this.registeredActivities.ForEach(activity =>
            {
                if (this.activityInfoComparer.Conflicting(newActivity, activity.ActivityInfo))
                {
                    conflictingActivities.Add(activity);
                }
            });
            return conflictingActivities;
        }

        /// <summary>
        /// Convenience overload for faults that carry no conflicts.
        /// </summary>
        private void ThrowActivityFault(string message)
        {
            this.ThrowActivityFault(message, null);
        }

        /// <summary>
        /// Never returns normally. It logs the full message and throws a
        /// FaultException&lt;ActivityFault&gt;. ConflictingActivities is an empty list when
        /// conflicts is null.
        /// </summary>
        private void ThrowActivityFault(string message, IEnumerable<ActivityToken> conflicts)
        {
            var detailedMessageBuilder = new StringBuilder(message);
            var conflictingActivities = new List<ActivityInfo>();
            if (conflicts != null)
            {
                detailedMessageBuilder.AppendLine();
                conflicts.ToList().ForEach(activity =>
                {
                    var client = string.Empty;
                    // Owner here is the ClientInfo that RequestActivity stamped on the
                    // ActivityInfo when the activity was granted.
                    if (!string.IsNullOrEmpty(activity.ActivityInfo.Owner.Name))
                    {
                        client = activity.ActivityInfo.Owner.Name;
                    }
                    conflictingActivities.Add(activity.ActivityInfo);
                    // Adds one line per conflict after the base message, in the form "Activity
                    // <name>(<items>) is already granted for client <name>.".
                    detailedMessageBuilder.AppendLine(
                        string.Format("Activity {0}{1} is already granted for client {2}.",
                        Enum.GetName(typeof(Activity), activity.ActivityInfo.ID), AffectedItemsAsString(activity), client));
                });
            }
            var detailedMessage = detailedMessageBuilder.ToString();
            base.LogError(detailedMessage);
            var fault = new ActivityFault { Message = detailedMessage, ConflictingActivities = conflictingActivities };
            throw new FaultException<ActivityFault>(fault);
        }
        
        /// <summary>
        /// Runs as a task body, so it takes an object that holds the recipient and its list of
        /// changes. It opens a channel using the binding configuration named
        /// ActivityManagerCallbackService and sends each change in list order. Requested has no
        /// case and sends nothing. Any failure is logged as a warning and not rethrown, so one
        /// unreachable client neither fails the caller nor stops the other recipients.
        /// </summary>
        private void SyncActivitiesStateChanged(object obj)
        {
            var keyValuePair = (KeyValuePair<ClientToken, List<ActivityToken>>)obj;
            var client = keyValuePair.Key;
            try
            {
                // The target address joins the client's base address and endpoint name with a
                // slash, for base B and endpoint E giving "B/E".
                var activityAddress = string.Format("{0}/{1}", client.ClientInfo.BaseAddress, client.ClientInfo.EndpointAddress);
                var activityManagerCallback = ChannelFactory<IActivityManagerCallbackService>.CreateChannel(new NetTcpBinding("ActivityManagerCallbackService"), new EndpointAddress(activityAddress));
                ((ICommunicationObject)activityManagerCallback).Open();
                try
                {
                    foreach (var activity in keyValuePair.Value)
                    {
                        switch (activity.State)
                        {
                            case ActivityState.Started:
                                activityManagerCallback.ActivityStarting(activity.ActivityInfo);
                                break;
                            case ActivityState.Completed:
                                activityManagerCallback.ActivityCompleted(activity.ActivityInfo);
                                break;
                            case ActivityState.Canceled:
                                activityManagerCallback.ActivityCanceled(activity.ActivityInfo);
                                break;
                        }
                    }
                }
                finally
                {
                    // Closes the channel even when one of the calls throws partway through the
                    // list.
                    CloseChannel((ICommunicationObject)activityManagerCallback);
                }
            }
            catch (System.Exception e)
            {
                var name = string.Empty;
                if (!string.IsNullOrEmpty(client.ClientInfo.Name))
                {
                    name = client.ClientInfo.Name;
                }
                base.LogWarning(string.Format("Connection to client {0} could not be established:\n{1}", name, e.Message));
            }
        }

        /// <summary>
        /// Same as SyncActivitiesStateChanged but uses the IActivityManagerEvents contract. The
        /// caller does not wait for these tasks, so they may finish after the service call has
        /// returned.
        /// </summary>
        private void PublishActivitiesStateChanged(object obj)
        {
            var keyValuePair = (KeyValuePair<ClientToken, List<ActivityToken>>)obj;
            var client = keyValuePair.Key;
            try
            {
                var activityAddress = string.Format("{0}/{1}", client.ClientInfo.BaseAddress, client.ClientInfo.EndpointAddress);
                var activityManager = ChannelFactory<IActivityManagerEvents>.CreateChannel(new NetTcpBinding("ActivityManagerCallbackService"), new EndpointAddress(activityAddress));
                ((ICommunicationObject)activityManager).Open();
                try
                {
                    foreach (var activity in keyValuePair.Value)
                    {
                        switch (activity.State)
                        {
                            case ActivityState.Started:
                                activityManager.ActivityStarting(activity.ActivityInfo);
                                break;
                            case ActivityState.Completed:
                                activityManager.ActivityCompleted(activity.ActivityInfo);
                                break;
                            case ActivityState.Canceled:
                                activityManager.ActivityCanceled(activity.ActivityInfo);
                                break;
                        }
                    }
                }
                finally
                {
                    CloseChannel((ICommunicationObject)activityManager);
                }
            }
            catch (System.Exception e)
            {
                var name = string.Empty;
                if (!string.IsNullOrEmpty(client.ClientInfo.Name))
                {
                    name = client.ClientInfo.Name;
                }
                base.LogWarning(string.Format("Connection to client {0} could not be established:\n{1}", name, e.Message));
            }
        }

        /// <summary>
        /// Sets the new state on each activity, then groups per-recipient snapshot copies of the
        /// changes. A recipient whose endpoint is the ActivityManagerService address is served by
        /// SyncActivitiesStateChanged, and the call waits for it. Any other recipient is served by
        /// PublishActivitiesStateChanged without waiting. The activities sequence may be a lazy
        /// query, as from RemoveClient, and is enumerated exactly once here.
        /// </summary>
        private void OnActivitiesStateChanged(IEnumerable<ActivityToken> activities, ActivityState state)
        {
            var registeredActivities = new Dictionary<ClientToken, List<ActivityToken>>();
            int subscribers = 0;
            foreach (var activity in activities)
            {
                // The stored token takes the new state before any client is told, so later calls
                // see it even if notification fails.
                activity.State = state;
                // the publishing that is not waited for sends this state, even when the activity changes again meanwhile
                var change = new ActivityToken { ID = activity.ID, ActivityInfo = activity.ActivityInfo, Owner = activity.Owner, State = state };
                foreach (var client in this.registeredClients)
                {
                    // Skips the activity's owner. When ClientComparer is null no client is
                    // recognized as the owner, so the owner is notified too.
                    if (this.ClientComparer == null || !this.ClientComparer.Equals(activity.Owner, client))
                    {
                        if (!registeredActivities.ContainsKey(client))
                        {
                            registeredActivities.Add(client, new List<ActivityToken>());
                            // Counts only on the first insert for a client, so subscribers equals
                            // the number of distinct synchronous recipients. That count sizes the
                            // task array filled below.
                            if (client.ClientInfo.EndpointAddress.Equals(AddressHelper.GetEndpointAddress(AddressHelper.EnpointAddressType.ActivityManagerService)))
                            {
                                subscribers++;
                            }
                        }
                        registeredActivities[client].Add(change);
                    }
                }
            }
            // With no recipients, no tasks are started.
            if (registeredActivities.Count > 0)
            {
                Task[] activitiesUpdateTasks = null;
                var activitiesUpdateTaskIndex = 0;
                if (subscribers > 0)
                {
                    activitiesUpdateTasks = new Task[subscribers];
                }
                foreach (var client in registeredActivities.Keys)
                {
                    if (client.ClientInfo.EndpointAddress.Equals(AddressHelper.GetEndpointAddress(AddressHelper.EnpointAddressType.ActivityManagerService)))
                    {
                        // The index advances only in this branch, so it stays below the
                        // subscribers count that sized the array.
                        activitiesUpdateTasks[activitiesUpdateTaskIndex++] =
                                Task.Factory.StartNew(SyncActivitiesStateChanged,
                                                         new KeyValuePair<ClientToken, List<ActivityToken>>(client, registeredActivities[client]));
                    }
                    else
                    {
                        Task.Factory.StartNew(PublishActivitiesStateChanged,
                                                 new KeyValuePair<ClientToken, List<ActivityToken>>(client, registeredActivities[client]));
                    }
                }
                if (activitiesUpdateTasks != null)
                {
                    // Blocks the service call until every synchronous recipient has been handled.
                    // Those task bodies catch their own exceptions, so a failed client only leaves
                    // a logged warning.
                    Task.WaitAll(activitiesUpdateTasks);
                }
            }
        }

        /// <summary>
        /// Collects activities whose owner GetClientToken no longer resolves and removes them from
        /// the registry. The query is copied into a list first, so the removals do not change
        /// registeredActivities while Where is still enumerating it.
        /// </summary>
        private List<ActivityToken> RemoveOrphanedActvities()
        {
            var orphanedActivities = new List<ActivityToken>(this.registeredActivities.Where(activity => GetClientToken(activity.Owner) == null));
            orphanedActivities.ForEach(activity => this.registeredActivities.Remove(activity));
            return orphanedActivities;
        }
        #endregion

        #region SubscriptionService overrides
        /// <summary>
        /// Gets all registered clients.
        /// </summary>
        /// <returns>A list of registered <see cref="ClientToken"/> instances.</returns>
        protected override IEnumerable<ClientToken> GetClients()
        {
            // Returns a copy, so callers can iterate while the registry changes.
            return new List<ClientToken>(this.registeredClients);
        }

        /// <summary>
        /// Removes the client registration data of a client.
        /// </summary>
        /// <param name="client">The <see cref="ClientToken"/> instance.</param>
        protected override void RemoveClient(ClientToken client)
        {
            // The client must be gone from the list before the orphan scan, or its activities
            // would still resolve to an owner.
            this.registeredClients.Remove(client);
            var orphanedActivities = RemoveOrphanedActvities();
            if (orphanedActivities != null)
            {
                // Each orphan is logged as canceled, whatever state it was in.
                orphanedActivities.ForEach(activity => 
                                           base.LogInfo(
                                               string.Format("The activity {0}{1} has been canceled for client {2}.",
                                                                Enum.GetName(typeof(Activity), activity.ActivityInfo.ID),
                                                                AffectedItemsAsString(activity), activity.Owner.ClientInfo.Name)));
                // Only Started orphans are announced as Canceled, because Requested activities
                // were never announced. The filter runs lazily inside OnActivitiesStateChanged,
                // and each activity is tested before its state is overwritten.
                this.OnActivitiesStateChanged(from activity in orphanedActivities
                                              where activity.State.Equals(ActivityState.Started)
                                              select activity, ActivityState.Canceled);
            }
        }

        /// <summary>
        /// Gets the service endpoint address.
        /// </summary>
        protected override string EndpointAddress
        {
            // The endpoint name is the enum member name of ActivityManagerService.
            get { return Enum.GetName(typeof(AddressHelper.EnpointAddressType), AddressHelper.EnpointAddressType.ActivityManagerService); }
        }

        /// <summary>
        /// Adds the client registration data of a client.
        /// </summary>
        /// <param name="client">The <see cref="ClientToken"/> instance.</param>
        protected override void AddClient(ClientToken client)
        {
            // Appends the token as given.
            this.registeredClients.Add(client);
        }

        /// <summary>
        /// Gets all faulted registered clients.
        /// </summary>
        /// <returns>A list of faulted registered <see cref="ClientToken"/> instances.</returns>
        protected override IEnumerable<ClientToken> GetFaultedClients()
        {
            // Flags a client as faulted when its process is gone or its channel cannot be probed.
            // Each client is checked separately, so one failure does not stop the rest. If the
            // client list cannot be read, the result is empty.
            var faultedClients = new List<ClientToken>();
            IEnumerable<ClientToken> clients = null;
            try
            {
                clients = this.GetClients();
            }
            catch (System.Exception e)
            {
                base.LogWarning(string.Format("Registered clients could not be determined:\n{0}",
                    e.Message));
            }
            if (clients != null)
            {
                foreach (var client in clients)
                {
                    try
                    {
                        // The result is not used. The call is there for its ArgumentException,
                        // which Process.GetProcessById throws when no process has that ID.
                        System.Diagnostics.Process.GetProcessById(client.ClientInfo.ProcessID);
                        var activityAddress = string.Format("{0}/{1}", client.ClientInfo.BaseAddress, client.ClientInfo.EndpointAddress);
                        ICommunicationObject communicationObject = null;
                        // Chooses the contract by endpoint, using the same split as the
                        // notification path.
                        if (client.ClientInfo.EndpointAddress.Equals(AddressHelper.GetEndpointAddress(AddressHelper.EnpointAddressType.ActivityManagerService)))
                        {
                            communicationObject = ChannelFactory<IActivityManagerCallbackService>.CreateChannel(new NetTcpBinding(),
                                                                                                                             new EndpointAddress(activityAddress)) as ICommunicationObject;
                        }
                        else
                        {
                            communicationObject = ChannelFactory<IActivityManagerEvents>.CreateChannel(new NetTcpBinding(),
                                                                                                                  new EndpointAddress(activityAddress)) as ICommunicationObject;
                        }
                        if (communicationObject != null)
                        {
                            ProbeChannel(communicationObject);
                        }
                    }
                    catch (System.ArgumentException e)
                    {
                        var name = string.Empty;
                        if (!string.IsNullOrEmpty(client.ClientInfo.Name))
                        {
                            name = client.ClientInfo.Name;
                        }
                        base.LogWarning(string.Format("The process client {0} belongs to is no longer running, the faulted client will be unregistered. Details:\n{1} ", name, e.Message));
                        faultedClients.Add(client);
                    }
                    catch (System.Exception e)
                    {
                        var name = string.Empty;
                        if (!string.IsNullOrEmpty(client.ClientInfo.Name))
                        {
                            name = client.ClientInfo.Name;
                        }
                        base.LogWarning(string.Format("Connection to client {0} could not be established, the faulted client will be unregistered. Details:\n{1} ", name, e.Message));
                        faultedClients.Add(client);
                    }
                }
            }
            return faultedClients;
        }
        #endregion

        #region Interface implementation
        /// <summary>
        /// Calls UnregisterFaultedCallbackServices first. It then checks that ClientInfo is
        /// present, that BaseAddress is non-empty and that EndpointAddress equals the
        /// ActivityManagerEvents endpoint, so clients added here are reached through
        /// IActivityManagerEvents. A valid client gets an ID from CreateClientId and is added. Any
        /// failure becomes a subscription fault that names the client.
        /// </summary>
        ClientToken IPmServiceEventSubscription.Subscribe(ClientInfo clientInfo)
        {
            var clientToken = new ClientToken();
            var client = string.Empty;
            try
            {
                this.UnregisterFaultedCallbackServices();
                if (clientInfo == null)
                {
                    throw new System.Exception("The ClientInfo could not be received.");
                }
                // The name is captured before the later checks, so a fault raised by them can
                // still name the client.
                if (!string.IsNullOrEmpty(clientInfo.Name))
                {
                    client = clientInfo.Name;
                }
                if (string.IsNullOrEmpty(clientInfo.BaseAddress))
                {
                    throw new System.Exception("The ClientInfo contains an invalid BaseAddress.");
                }
                if (string.IsNullOrEmpty(clientInfo.EndpointAddress) ||
                    !clientInfo.EndpointAddress.Equals(AddressHelper.GetEndpointAddress(AddressHelper.EnpointAddressType.ActivityManagerEvents)))
                {
                    throw new System.Exception("The ClientInfo contains an invalid EndpointAddress.");
                }
                clientToken.ID = this.CreateClientId();
                clientToken.ClientInfo = clientInfo;
                this.AddClient(clientToken);
                base.LogInfo(string.Format("Client {0} has been registered for event subscription.", client));
            }
            catch (System.Exception e)
            {
                this.ThrowSubscriptionFault(string.Format("The client {0} has not been registered properly for event subscription:\n{1}",
                    client, e.Message));
            }
            return clientToken;
        }

        /// <summary>
        /// Takes the name for messages from the token when available, then delegates removal to the
        /// base Unregister. Errors become a subscription fault.
        /// </summary>
        void IPmServiceEventSubscription.Unsubscribe(ClientToken clientToken)
        {
            var client = string.Empty;
            if (clientToken != null && clientToken.ClientInfo != null && !string.IsNullOrEmpty(clientToken.ClientInfo.Name))
            {
                client = clientToken.ClientInfo.Name;
            }
            try
            {
                this.Unregister(clientToken);
                base.LogInfo(string.Format("The client {0} has been unregistered from event subscription.", client));
            }
            catch (System.Exception e)
            {
                this.ThrowSubscriptionFault(string.Format("The client {0} has not been unregistered properly from event subscription:\n{1}",
                    client, e.Message));
            }
        }

        /// <summary>
        /// Validates the token and info, resolves the caller to its registered ClientToken, and
        /// refuses the request if FindConflicts returns anything. On success it stores a new token
        /// in Requested state. No client is notified at this stage; announcements start with
        /// StartActivity.
        /// </summary>
        ActivityToken IActivityManager.RequestActivity(ClientToken clientToken, ActivityInfo activityInfo)
        {
            var result = new ActivityToken();
            var activity = string.Empty;
            var client = string.Empty;
            // Declared outside the try so the catch can attach the conflicts to the fault. It
            // stays null when validation fails before the conflict check.
            IEnumerable<ActivityToken> conflicts = null;
            try
            {
                this.UnregisterFaultedCallbackServices();
                if (clientToken == null)
                {
                    throw new System.Exception("The ClientToken could not be received.");
                }
                if (clientToken.ClientInfo != null && !string.IsNullOrEmpty(clientToken.ClientInfo.Name))
                {
                    client = clientToken.ClientInfo.Name;
                }
                if (activityInfo == null)
                {
                    throw new System.Exception("The ActivityInfo could not be received.");
                }
                else if (!Enum.IsDefined(typeof(Activity), activityInfo.ID))
                {
                    throw new System.Exception(string.Format("An activity with Id {0} is not specified.", activityInfo.ID));
                }
                activity = Enum.GetName(typeof(Activity), activityInfo.ID);
                var owner = GetClientToken(clientToken);
                if (owner == null)
                {
                    throw new System.Exception("The client is not registered.");
                }
                if (!string.IsNullOrEmpty(owner.ClientInfo.Name))
                {
                    client = owner.ClientInfo.Name;
                }
                conflicts = this.FindConflicts(activityInfo);
                // The message ends with a colon because ThrowActivityFault appends one line per
                // conflict after it.
                if (conflicts.Count() > 0)
                {
                    throw new System.Exception("Following conflicts detected:");
                }
                // Stamps the registered owner's ClientInfo on the caller's ActivityInfo, which the
                // token keeps by reference. Later fault messages read Owner.Name from it.
                activityInfo.Owner = owner.ClientInfo;
                result.ActivityInfo = activityInfo;
                // Pre-increment: with the counter at 0 the first grant gets ID 1 and the next gets
                // 2.
                result.ID = ++activityCounter;
                result.Owner = owner;
                result.State = ActivityState.Requested;
                this.registeredActivities.Add(result);
                base.LogInfo(string.Format("Request for activity {0}{1} has been granted for client {2}.",
                    activity, AffectedItemsAsString(activityInfo), client));
            }
            catch (System.Exception e)
            {
                this.ThrowActivityFault(string.Format("Request for activity {0}{1} has not been granted for client {2}:\n{3}",
                                                         activity, AffectedItemsAsString(activityInfo), client, e.Message), conflicts);
            }
            return result;
        }

        /// <summary>
        /// Allowed only for a registered activity that is not already Started. The stored
        /// AffectedItems are replaced by the caller's, the state is set to Started and announced,
        /// and the call waits for synchronous recipients. Names are first read from the caller's
        /// copy, so a failed lookup still yields a readable fault.
        /// </summary>
        void IActivityManager.StartActivity(ActivityToken activity)
        {
            var activityName = string.Empty;
            var client = string.Empty;
            ActivityToken registeredActivity = null;
            try
            {
                this.UnregisterFaultedCallbackServices();
                if (activity == null)
                {
                    throw new System.Exception("The ActivityToken could not be received.");
                }
                else if (activity.ActivityInfo != null)
                {
                    if (Enum.IsDefined(typeof(Activity), activity.ActivityInfo.ID))
                    {
                        activityName = Enum.GetName(typeof(Activity), activity.ActivityInfo.ID);
                    }
                    if (activity.ActivityInfo.Owner != null && !string.IsNullOrEmpty(activity.ActivityInfo.Owner.Name))
                    {
                        client = activity.ActivityInfo.Owner.Name;
                    }
                }
                // If the lookup throws, registeredActivity stays null and the fault message shows
                // no items.
                registeredActivity = GetRegisteredActivity(activity);
                activityName = Enum.GetName(typeof(Activity), registeredActivity.ActivityInfo.ID);
                client = registeredActivity.Owner.ClientInfo.Name;
                if (registeredActivity.State == ActivityState.Started)
                {
                    throw new System.Exception("The activity is already in running state.");
                }
                else if (activity.ActivityInfo != null)
                {
                    // Replaces the stored items rather than merging them, so the log line below
                    // and later messages show the caller's items.
                    registeredActivity.ActivityInfo.AffectedItems = activity.ActivityInfo.AffectedItems;
                }
                this.OnActivityStateChanged(registeredActivity, ActivityState.Started);
                base.LogInfo(string.Format("The activity {0}{1} has been started for client {2}.", 
                    activityName, AffectedItemsAsString(registeredActivity), client));
            }
            catch (System.Exception e)
            {
                this.ThrowActivityFault(string.Format("The activity {0}{1} has not been started for client {2}:\n{3}",
                    activityName, AffectedItemsAsString(registeredActivity), client, e.Message));
            }
        }

        /// <summary>
        /// Allowed only in Started state. The activity is removed from the registry before the
        /// Completed state is announced, so it no longer appears in GetActivities or in conflict
        /// checks.
        /// </summary>
        void IActivityManager.CompleteActivity(ActivityToken activity)
        {
            var activityName = string.Empty;
            var client = string.Empty;
            ActivityToken registeredActivity = null;
            try
            {
                this.UnregisterFaultedCallbackServices();
                if (activity == null)
                {
                    throw new System.Exception("The ActivityToken could not be received.");
                }
                else if (activity.ActivityInfo != null)
                {
                    if (Enum.IsDefined(typeof(Activity), activity.ActivityInfo.ID))
                    {
                        activityName = Enum.GetName(typeof(Activity), activity.ActivityInfo.ID);
                    }
                    if (activity.ActivityInfo.Owner != null && !string.IsNullOrEmpty(activity.ActivityInfo.Owner.Name))
                    {
                        client = activity.ActivityInfo.Owner.Name;
                    }
                }
                registeredActivity = GetRegisteredActivity(activity);
                activityName = Enum.GetName(typeof(Activity), registeredActivity.ActivityInfo.ID);
                client = registeredActivity.Owner.ClientInfo.Name;
                if (!registeredActivity.State.Equals(ActivityState.Started))
                {
                    // Uses the lowercase state name, so an activity still in Requested state reads
                    // "requested".
                    throw new System.Exception(string.Format("The activity could not be competed in {0} state.",
                                                                Enum.GetName(typeof(ActivityState), registeredActivity.State).ToLower()));
                }
                else if (activity.ActivityInfo != null)
                {
                    registeredActivity.ActivityInfo.AffectedItems = activity.ActivityInfo.AffectedItems;
                }
                this.registeredActivities.Remove(registeredActivity);
                this.OnActivityStateChanged(registeredActivity, ActivityState.Completed);
                base.LogInfo(string.Format("The activity {0}{1} has been completed for client {2}.", 
                    activityName, AffectedItemsAsString(registeredActivity), client));
            }
            catch (System.Exception e)
            {
                this.ThrowActivityFault(string.Format("The activity {0}{1} has not been completed for client {2}:\n{3}",
                    activityName, AffectedItemsAsString(registeredActivity), client, e.Message));
            }
        }

        /// <summary>
        /// Allowed in Started or Requested state. The activity is always removed, but Canceled is
        /// only broadcast for a Started one, since Requested activities were never announced.
        /// </summary>
        void IActivityManager.CancelActivity(ActivityToken activity)
        {
            var activityName = string.Empty;
            var client = string.Empty;
            ActivityToken registeredActivity = null;
            try
            {
                this.UnregisterFaultedCallbackServices();
                if (activity == null)
                {
                    throw new System.Exception("The ActivityToken could not be received.");
                }
                else if (activity.ActivityInfo != null)
                {
                    if (Enum.IsDefined(typeof(Activity), activity.ActivityInfo.ID))
                    {
                        activityName = Enum.GetName(typeof(Activity), activity.ActivityInfo.ID);
                    }
                    if (activity.ActivityInfo.Owner != null && !string.IsNullOrEmpty(activity.ActivityInfo.Owner.Name))
                    {
                        client = activity.ActivityInfo.Owner.Name;
                    }
                }
                registeredActivity = GetRegisteredActivity(activity);
                activityName = Enum.GetName(typeof(Activity), registeredActivity.ActivityInfo.ID);
                client = registeredActivity.Owner.ClientInfo.Name;
                if (!(registeredActivity.State.Equals(ActivityState.Started) ||
                      registeredActivity.State.Equals(ActivityState.Requested)))
                {
                    throw new System.Exception(string.Format("The activity could not be canceled in state {0}.",
                                                                Enum.GetName(typeof(ActivityState), registeredActivity.State)));
                }
                else if (activity.ActivityInfo != null)
                {
                    registeredActivity.ActivityInfo.AffectedItems = activity.ActivityInfo.AffectedItems;
                }
                this.registeredActivities.Remove(registeredActivity);
                // This check reads the state before OnActivityStateChanged would overwrite it with
                // Canceled.
                if (registeredActivity.State.Equals(ActivityState.Started))
                {
                    this.OnActivityStateChanged(registeredActivity, ActivityState.Canceled);
                }
                base.LogInfo(string.Format("The activity {0}{1} has been canceled for client {2}.", 
                    activityName, AffectedItemsAsString(registeredActivity), client));
            }
            catch (System.Exception e)
            {
                this.ThrowActivityFault(string.Format("The activity {0}{1} has not been canceled for client {2}:\n{3}",
                    activityName, AffectedItemsAsString(registeredActivity), client, e.Message));
            }
        }

        /// <summary>
        /// Returns the ActivityInfo of Started activities only; Requested ones are left out. Errors
        /// are logged and whatever was collected is returned instead of a fault.
        /// </summary>
        IEnumerable<ActivityInfo> IActivityManager.GetActivities()
        {
            var activities = new List<ActivityInfo>();
            try
            {
                this.UnregisterFaultedCallbackServices();
                this.registeredActivities.ForEach(x => 
                    {
                        if (x.State == ActivityState.Started)
                        {
                            activities.Add(x.ActivityInfo);
                        }
                    }
                );
            }
            catch (System.Exception e)
            {
                base.LogWarning(string.Format("Running activities could not be determined:\n{0}",
                    e.Message));
            }
            return activities;
        }

        /// <summary>
        /// Returns the ClientInfo of each registered client. Errors are logged and the partial list
        /// is returned instead of a fault.
        /// </summary>
        IEnumerable<ClientInfo> IActivityManager.GetClients()
        {
            var clients = new List<ClientInfo>();
            try
            {
                this.UnregisterFaultedCallbackServices();
                this.registeredClients.ForEach(x => clients.Add(x.ClientInfo));
            }
            catch (System.Exception e)
            {
                base.LogWarning(string.Format("Registered clients could not be determined:\n{0}",
                    e.Message));
            }
            return clients;
        }
        #endregion
    }
}
