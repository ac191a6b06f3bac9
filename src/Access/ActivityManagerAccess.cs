/*
 * Connects a process to the activity manager over net.tcp. Subscribe first hosts this object as
 * the callback service, then registers with the subscription endpoint and keeps the returned
 * client token for later requests. Each request opens a fresh channel from a shared factory, makes
 * one call and closes it. The Try variants turn any failure into false or silence. Callbacks from
 * the manager arrive on the hosted service and are passed on as the three activity events, and
 * ServiceHost(this) needs the class's single instance context mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using torneTec.PlatformManagement.Service.Contracts;

namespace torneTec.PlatformManagement.Service.Access
{
    /// <summary>
    /// The client of the activity manager: subscribes as service subscriber, hosts its callback service
    /// and raises its calls as events.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public sealed class ActivityManagerAccess : IActivityManagerCallbackService, IDisposable
    {
        /// <summary>
        /// Milliseconds slept after each callback in Raise.
        /// </summary>
        private const int MonoListenerPause = 10;

        /// <summary>
        /// Filled in by Subscribe with the callback address and process id, then sent to the
        /// manager as this client's description.
        /// </summary>
        private ClientInfo clientInfo;
        /// <summary>
        /// Null until Subscribe succeeds; sent with each Unsubscribe and RequestActivity.
        /// </summary>
        private ClientToken clientToken;
        private ServiceHost callbackHost;
        private ChannelFactory<IPmServiceSubscription> subscriptionFactory;
        private ChannelFactory<IActivityManager> activityManagerFactory;

        public event EventHandler<ActivityEventArgs> ActivityStarting;
        public event EventHandler<ActivityEventArgs> ActivityCompleted;
        public event EventHandler<ActivityEventArgs> ActivityCanceled;

        public ActivityManagerAccess(ClientInfo clientInfo)
        {
            this.clientInfo = clientInfo;
        }

        public bool Subscribe()
        {
            try
            {
                // The callback service listens at BaseAddress/EndpointAddress, so the manager
                // receives the exact address the host opens below; GetEndpointAddress yields the
                // enum member's name, here ActivityManagerService.
                this.clientInfo.BaseAddress = AddressHelper.RecentHardwareManagerCallbackAddress;
                this.clientInfo.EndpointAddress = AddressHelper.GetEndpointAddress(AddressHelper.EnpointAddressType.ActivityManagerService);
                this.clientInfo.ProcessID = Process.GetCurrentProcess().Id;

                // Opened before subscribing, so the callback address sent with the subscription
                // already listens when the manager first calls it.
                this.callbackHost = new ServiceHost(this);
                this.callbackHost.AddServiceEndpoint(typeof(IActivityManagerCallbackService), new NetTcpBinding(),
                    string.Format("{0}/{1}", this.clientInfo.BaseAddress, this.clientInfo.EndpointAddress));
                this.callbackHost.Open();

                // One binding serves both factories; they live as long as this object, and every
                // call creates its own channel from them.
                NetTcpBinding binding = new NetTcpBinding();
                this.subscriptionFactory = new ChannelFactory<IPmServiceSubscription>(binding, AddressHelper.ActivityManagerSubscriptionAddress);
                this.activityManagerFactory = new ChannelFactory<IActivityManager>(binding, AddressHelper.ActivityManagerAddress);

                this.clientToken = Call(this.subscriptionFactory, subscription => subscription.Subscribe(this.clientInfo));
                return true;
            }
            catch (Exception)
            {
                // Any failure, from opening the host to a SubscriptionFault, reports false; parts
                // already opened stay for Dispose to release.
                return false;
            }
        }

        public void Unsubscribe()
        {
            // Failures are swallowed, including a call before any Subscribe, where the null
            // factory throws inside TryCall.
            TryCall(this.subscriptionFactory, subscription => subscription.Unsubscribe(this.clientToken));
        }

        public bool RequestActivity(ActivityInfo activityInfo, out ActivityToken token)
        {
            ActivityToken granted = null;
            // An out parameter cannot be used inside a lambda, so the token goes through a local;
            // it stays null when the call fails.
            bool result = TryCall(this.activityManagerFactory, activityManager => granted = activityManager.RequestActivity(this.clientToken, activityInfo));
            token = granted;
            return result;
        }

        public bool StartActivity(ActivityToken token)
        {
            return TryCall(this.activityManagerFactory, activityManager => activityManager.StartActivity(token));
        }

        public void CompleteActivity(ActivityToken token)
        {
            TryCall(this.activityManagerFactory, activityManager => activityManager.CompleteActivity(token));
        }

        /// <summary>
        /// Returns the running activities that the predicate keeps.
        /// </summary>
        public IEnumerable<ActivityInfo> GetActivities(Func<ActivityInfo, bool> predicate)
        {
            // Unlike the other requests, failures propagate to the caller. ToList runs the
            // predicate while the channel is still open, before Call closes it.
            return Call(this.activityManagerFactory, activityManager => activityManager.GetActivities().Where(predicate).ToList());
        }

        private static bool TryCall<TChannel>(ChannelFactory<TChannel> factory, Action<TChannel> call)
        {
            try
            {
                // Wraps the action as a function returning true, so one channel routine serves
                // calls with and without results.
                Call(factory, channel => { call(channel); return true; });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static TResult Call<TChannel, TResult>(ChannelFactory<TChannel> factory, Func<TChannel, TResult> call)
        {
            // A new channel per call: it is closed after success and aborted in the finally when
            // the call or Close throws, so a failing call leaves no channel open.
            TChannel channel = factory.CreateChannel();
            ICommunicationObject communicationObject = (ICommunicationObject)channel;
            try
            {
                TResult result = call(channel);
                communicationObject.Close();
                return result;
            }
            finally
            {
                communicationObject.Abort();
            }
        }

        /// <summary>
        /// Runs within the manager's call to the callback service, so that call returns only after
        /// the handlers finish; the pause below follows every callback, also when no handler is
        /// attached.
        /// </summary>
        private void Raise(EventHandler<ActivityEventArgs> handler, ActivityInfo activityInfo)
        {
            if (null != handler)
            {
                handler(this, new ActivityEventArgs(activityInfo));
            }

            // Under Mono, a session whose call returns at once closes just as its listener takes the next
            // connection, and that connection is lost: a short pause keeps the two apart.
            Thread.Sleep(MonoListenerPause);
        }

        /// <summary>
        /// Implemented explicitly because the public events carry the same names as these interface
        /// methods.
        /// </summary>
        void IActivityManagerCallbackService.ActivityStarting(ActivityInfo activityInfo)
        {
            Raise(this.ActivityStarting, activityInfo);
        }

        void IActivityManagerCallbackService.ActivityCompleted(ActivityInfo activityInfo)
        {
            Raise(this.ActivityCompleted, activityInfo);
        }

        void IActivityManagerCallbackService.ActivityCanceled(ActivityInfo activityInfo)
        {
            Raise(this.ActivityCanceled, activityInfo);
        }

        /// <summary>
        /// Sends no Unsubscribe; it only releases the host and the factories, and skips those that
        /// Subscribe never created.
        /// </summary>
        public void Dispose()
        {
            if (null != this.callbackHost)
            {
                // Under Mono, aborting an open host lets its pending accept fail outside any caller.
                if (this.callbackHost.State == CommunicationState.Opened)
                {
                    this.callbackHost.Close();
                }
                else
                {
                    this.callbackHost.Abort();
                }
            }

            if (null != this.subscriptionFactory)
            {
                this.subscriptionFactory.Abort();
                this.activityManagerFactory.Abort();
            }
        }
    }
}
