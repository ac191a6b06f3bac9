/*
 * Integration tests that drive the running activity manager through its net.tcp endpoints. Test
 * clients A and B host callback services on their own ports; each test subscribes them, requests,
 * starts, completes or cancels UpdateRecentHardware activities, and checks the client list, the
 * held activities and the callbacks each client recorded. The recent hardware manager is
 * subscribed throughout, so every expected client list starts with it.
 */
using System.Linq;
using System.ServiceModel;
using torneTec.PlatformManagement.Service.Access;
using torneTec.PlatformManagement.Service.Contracts;
using Xunit;

namespace torneTec.PlatformManagement.Service.Tests
{
    public class ActivityManagerTests : ServiceTest
    {
        private readonly TestClient clientA;
        private readonly TestClient clientB;

        public ActivityManagerTests()
        {
            // Both carry the ActivityManagerService endpoint name that the subscription endpoint
            // accepts; separate ports keep their callback hosts apart.
            this.clientA = Client("A", 8741, AddressHelper.EnpointAddressType.ActivityManagerService);
            this.clientB = Client("B", 8742, AddressHelper.EnpointAddressType.ActivityManagerService);
        }

        private IPmServiceSubscription Subscription
        {
            get { return Channel<IPmServiceSubscription>(AddressHelper.ActivityManagerSubscriptionAddress); }
        }

        private IPmServiceEventSubscription EventSubscription
        {
            get { return Channel<IPmServiceEventSubscription>(AddressHelper.ActivityManagerEventSubscriptionAddress); }
        }

        private IActivityManager ActivityManager
        {
            get { return Channel<IActivityManager>(AddressHelper.ActivityManagerAddress); }
        }

        /// <summary>
        /// Without affected items CheckAffectedItems is false, so the activity conflicts with any
        /// other UpdateRecentHardware activity; with items, each maps to itself and only shared
        /// keys conflict, so "x" and "y" coexist while "x","y" conflicts with both.
        /// </summary>
        private static ActivityInfo UpdateRecentHardware(params string[] affectedItems)
        {
            return new ActivityInfo
            {
                ID = (int)Activity.UpdateRecentHardware,
                Description = "Update RecentHardware",
                CheckAffectedItems = affectedItems.Any(),
                AffectedItems = affectedItems.ToDictionary(item => item, item => item),
            };
        }

        /// <summary>
        /// Request first, then start: StartActivity takes the token in its requested state.
        /// </summary>
        private ActivityToken Start(ClientToken owner)
        {
            ActivityToken token = this.ActivityManager.RequestActivity(owner, UpdateRecentHardware());
            this.ActivityManager.StartActivity(token);
            return token;
        }

        private string[] ClientNames()
        {
            return this.ActivityManager.GetClients().Select(client => client.Name).ToArray();
        }

        [RetryFact]
        public void ClientsSubscribeAndUnsubscribe()
        {
            ClientToken token = this.Subscription.Subscribe(this.clientA.Info);
            // Order of subscription: the recent hardware manager, then A.
            Assert.Equal(new[] { "RecentHardwareManager", "A" }, ClientNames());

            this.Subscription.Unsubscribe(token);
            Assert.Equal(new[] { "RecentHardwareManager" }, ClientNames());
        }

        [RetryFact]
        public void SubscriptionsWithoutBaseAddressOrWithAnotherEndpointAreRefused()
        {
            ClientInfo info = this.clientA.Info;
            info.BaseAddress = null;
            Assert.Contains("invalid BaseAddress", Assert.Throws<FaultException<SubscriptionFault>>(() => this.Subscription.Subscribe(info)).Detail.Message);

            // B's info names the ActivityManagerService endpoint, which the event subscription
            // refuses.
            Assert.Contains("invalid EndpointAddress", Assert.Throws<FaultException<SubscriptionFault>>(() => this.EventSubscription.Subscribe(this.clientB.Info)).Detail.Message);
            // Neither refused subscription was registered.
            Assert.Equal(new[] { "RecentHardwareManager" }, ClientNames());
        }

        [RetryFact]
        public void EventSubscribersReceiveTheActivityEvents()
        {
            // E carries the ActivityManagerEvents endpoint name the event subscription requires.
            TestClient events = Client("E", 8743, AddressHelper.EnpointAddressType.ActivityManagerEvents);
            ClientToken eventToken = this.EventSubscription.Subscribe(events.Info);
            ClientToken owner = this.Subscription.Subscribe(this.clientA.Info);

            // Both activities are started, so each yields ActivityStarting followed by its
            // completion or cancellation; 9 is the UpdateRecentHardware value.
            this.ActivityManager.CompleteActivity(Start(owner));
            this.ActivityManager.CancelActivity(Start(owner));
            Assert.Equal(new[] { "ActivityStarting 9", "ActivityCompleted 9", "ActivityStarting 9", "ActivityCanceled 9" },
                         new[] { events.Next(), events.Next(), events.Next(), events.Next() });

            this.EventSubscription.Unsubscribe(eventToken);
            // A stays subscribed after E leaves.
            Assert.Equal(new[] { "RecentHardwareManager", "A" }, ClientNames());
        }

        [RetryFact]
        public void ConflictingRequestsAreRefused()
        {
            ClientToken a = this.Subscription.Subscribe(this.clientA.Info);
            ClientToken b = this.Subscription.Subscribe(this.clientB.Info);

            // Without affected items, a second request conflicts even from another client and
            // before A starts.
            Assert.Equal(ActivityState.Requested, this.ActivityManager.RequestActivity(a, UpdateRecentHardware()).State);
            ActivityFault fault = Assert.Throws<FaultException<ActivityFault>>(() => this.ActivityManager.RequestActivity(b, UpdateRecentHardware())).Detail;
            // The fault lists A's held activity.
            Assert.Equal("A", Assert.Single(fault.ConflictingActivities).Owner.Name);
        }

        [RetryFact]
        public void RequestsForOtherAffectedItemsAreGranted()
        {
            ClientToken a = this.Subscription.Subscribe(this.clientA.Info);
            ClientToken b = this.Subscription.Subscribe(this.clientB.Info);

            this.ActivityManager.RequestActivity(a, UpdateRecentHardware("x"));
            Assert.Equal(ActivityState.Requested, this.ActivityManager.RequestActivity(b, UpdateRecentHardware("y")).State);
            // "x","y" overlaps A's "x" and B's own "y", so both held activities are listed, one of
            // them owned by the requesting client.
            Assert.Equal(2, Assert.Throws<FaultException<ActivityFault>>(() => this.ActivityManager.RequestActivity(b, UpdateRecentHardware("x", "y"))).Detail.ConflictingActivities.Count);
        }

        [RetryFact]
        public void StartingAnActivityCallsTheOtherClientsBeforeItReturns()
        {
            ClientToken a = this.Subscription.Subscribe(this.clientA.Info);
            this.Subscription.Subscribe(this.clientB.Info);

            Start(a);
            Assert.Equal("ActivityStarting 9", this.clientB.Next(0));
            // The owner A receives no callback of its own start.
            Assert.Null(this.clientA.Next(0));
            Assert.Equal("A", Assert.Single(this.ActivityManager.GetActivities()).Owner.Name);
        }

        [RetryFact]
        public void CompletingAndCancelingCallTheOtherClients()
        {
            ClientToken a = this.Subscription.Subscribe(this.clientA.Info);
            this.Subscription.Subscribe(this.clientB.Info);

            this.ActivityManager.CompleteActivity(Start(a));
            this.ActivityManager.CancelActivity(Start(a));
            // Canceling an activity that was only requested calls nobody, hence the final null.
            this.ActivityManager.CancelActivity(this.ActivityManager.RequestActivity(a, UpdateRecentHardware()));
            Assert.Equal(new[] { "ActivityStarting 9", "ActivityCompleted 9", "ActivityStarting 9", "ActivityCanceled 9", null },
                         new[] { this.clientB.Next(0), this.clientB.Next(0), this.clientB.Next(0), this.clientB.Next(0), this.clientB.Next(1000) });
            Assert.Empty(this.ActivityManager.GetActivities());
        }

        [RetryFact]
        public void AnActivityThatIsNotStartedCannotBeCompleted()
        {
            ClientToken a = this.Subscription.Subscribe(this.clientA.Info);
            ActivityToken token = this.ActivityManager.RequestActivity(a, UpdateRecentHardware());

            // The fault message names the requested state.
            Assert.Contains("requested state", Assert.Throws<FaultException<ActivityFault>>(() => this.ActivityManager.CompleteActivity(token)).Detail.Message);
        }

        [RetryFact]
        public void AClientWhoseCallbackHostIsGoneIsUnregisteredAndItsActivitiesCanceled()
        {
            ClientToken a = this.Subscription.Subscribe(this.clientA.Info);
            this.Subscription.Subscribe(this.clientB.Info);
            Start(a);
            Assert.Equal("ActivityStarting 9", this.clientB.Next(0));

            // Once A's callback host is gone, the manager drops A and cancels its started
            // activity, which B is told about.
            this.clientA.Dispose();
            Assert.Equal(new[] { "RecentHardwareManager", "B" }, ClientNames());
            Assert.Equal("ActivityCanceled 9", this.clientB.Next(0));
            Assert.Empty(this.ActivityManager.GetActivities());
        }
    }
}
