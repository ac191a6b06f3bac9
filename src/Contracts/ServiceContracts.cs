/*
 * Declares the WCF contracts between the platform management services and their clients:
 * subscription, activity requests, recent hardware editing, and the callback contracts that
 * subscribers host for the services to call. A client subscribes first and passes the returned
 * ClientToken to later calls. Each FaultContract names the detail type a caller can catch as
 * FaultException of that type.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace torneTec.PlatformManagement.Service.Contracts
{
    /// <summary>
    /// Served by both the activity manager and the recent hardware manager host; the tests show a
    /// refusal for a missing BaseAddress or a wrong endpoint name.
    /// </summary>
    [ServiceContract]
    public interface IPmServiceSubscription
    {
        [OperationContract]
        [FaultContract(typeof(SubscriptionFault))]
        ClientToken Subscribe(ClientInfo clientInfo);

        [OperationContract]
        [FaultContract(typeof(SubscriptionFault))]
        void Unsubscribe(ClientToken clientToken);
    }

    /// <summary>
    /// Same operations as IPmServiceSubscription under its own contract; per the tests, it accepts
    /// only the ActivityManagerEvents endpoint name.
    /// </summary>
    [ServiceContract]
    public interface IPmServiceEventSubscription
    {
        [OperationContract]
        [FaultContract(typeof(SubscriptionFault))]
        ClientToken Subscribe(ClientInfo clientInfo);

        [OperationContract]
        [FaultContract(typeof(SubscriptionFault))]
        void Unsubscribe(ClientToken clientToken);
    }

    [ServiceContract]
    public interface IActivityManager
    {
        /// <summary>
        /// Per the tests, a conflict refuses the request with an ActivityFault listing the held
        /// activities, and a granted token starts in the Requested state.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ActivityFault))]
        ActivityToken RequestActivity(ClientToken clientToken, ActivityInfo activityInfo);

        /// <summary>
        /// Per the tests, the other subscribers receive ActivityStarting before this returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ActivityFault))]
        void StartActivity(ActivityToken activity);

        /// <summary>
        /// Per the tests, completing an activity that is only requested gives an ActivityFault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ActivityFault))]
        void CompleteActivity(ActivityToken activity);

        /// <summary>
        /// Per the tests, requested and started activities can be canceled, but the other
        /// subscribers are told only about started ones.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ActivityFault))]
        void CancelActivity(ActivityToken activity);

        /// <summary>
        /// Per the tests, completed and canceled activities are no longer listed.
        /// </summary>
        [OperationContract]
        IEnumerable<ActivityInfo> GetActivities();

        /// <summary>
        /// Per the tests, in order of subscription.
        /// </summary>
        [OperationContract]
        IEnumerable<ClientInfo> GetClients();
    }

    /// <summary>
    /// Hosted by the service subscribers of the activity manager, which waits for their calls.
    /// </summary>
    [ServiceContract]
    public interface IActivityManagerCallbackService
    {
        /// <summary>
        /// Called for the activities of other clients; per the tests, the owner receives no call.
        /// </summary>
        [OperationContract]
        void ActivityStarting(ActivityInfo activityInfo);

        [OperationContract]
        void ActivityCompleted(ActivityInfo activityInfo);

        [OperationContract]
        void ActivityCanceled(ActivityInfo activityInfo);
    }

    /// <summary>
    /// Hosted by the event subscribers of the activity manager.
    /// </summary>
    [ServiceContract]
    public interface IActivityManagerEvents
    {
        [OperationContract]
        void ActivityStarting(ActivityInfo activityInfo);

        [OperationContract]
        void ActivityCompleted(ActivityInfo activityInfo);

        [OperationContract]
        void ActivityCanceled(ActivityInfo activityInfo);
    }

    [ServiceContract]
    public interface IRecentHardwareManager
    {
        [OperationContract]
        [FaultContract(typeof(RecentHardwareFault))]
        void AddItems(ClientToken client, IEnumerable<PlatformRegisterInfo> registerInfos);

        [OperationContract]
        [FaultContract(typeof(RecentHardwareFault))]
        void UpdateItems(ClientToken client, IEnumerable<PlatformRegisterInfo> registerInfos);

        [OperationContract]
        [FaultContract(typeof(RecentHardwareFault))]
        void RemoveItems(ClientToken client, IEnumerable<PlatformRegisterInfo> registerInfos);

        [OperationContract]
        [FaultContract(typeof(RecentHardwareFault))]
        IEnumerable<PlatformRegisterInfo> GetItems(IEnumerable<string> platformTypeFilter, bool includePeripherals);

        [OperationContract]
        [FaultContract(typeof(RecentHardwareFault))]
        void Serialize(string path);

        [OperationContract]
        [FaultContract(typeof(RecentHardwareFault))]
        void Deserialize(string path);
    }

    /// <summary>
    /// Hosted by the subscribers of the recent hardware manager.
    /// </summary>
    [ServiceContract]
    public interface IRecentHardwareCallbackService
    {
        [OperationContract]
        void RecentHardwareChanged(RecentHardwareInfo recentHardwareInfo);
    }
}
