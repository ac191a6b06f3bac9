using System.Collections.Generic;
using System.Runtime.Serialization;

namespace torneTec.PlatformManagement.Service.Contracts
{
    /// <summary>
    /// Describes a client program: its name, its process and the address of its callback service.
    /// </summary>
    [DataContract]
    public class ClientInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string BaseAddress { get; set; }

        [DataMember]
        public string EndpointAddress { get; set; }

        [DataMember]
        public int ProcessID { get; set; }
    }

    /// <summary>
    /// Identifies a subscribed client.
    /// </summary>
    [DataContract]
    public class ClientToken
    {
        [DataMember]
        public ulong ID { get; set; }

        [DataMember]
        public ClientInfo ClientInfo { get; set; }
    }

    /// <summary>
    /// The activities that a client may request.
    /// </summary>
    public enum Activity
    {
        UpdateRecentHardware = 9
    }

    public enum ActivityState
    {
        Requested,
        Started,
        Completed,
        Canceled
    }

    /// <summary>
    /// Describes an activity: its <see cref="Activity"/> ID, its owner and the items it affects.
    /// </summary>
    [DataContract]
    public class ActivityInfo
    {
        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public ClientInfo Owner { get; set; }

        [DataMember]
        public Dictionary<string, string> AffectedItems { get; set; }

        [DataMember]
        public bool CheckAffectedItems { get; set; }
    }

    /// <summary>
    /// Identifies a granted activity.
    /// </summary>
    [DataContract]
    public class ActivityToken
    {
        [DataMember]
        public ulong ID { get; set; }

        [DataMember]
        public ActivityInfo ActivityInfo { get; set; }

        [DataMember]
        public ClientToken Owner { get; set; }

        [DataMember]
        public ActivityState State { get; set; }
    }

    [DataContract]
    public class ActivityFault
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public List<ActivityInfo> ConflictingActivities { get; set; }
    }

    [DataContract]
    public class SubscriptionFault
    {
        [DataMember]
        public string Message { get; set; }
    }

    [DataContract]
    public class RecentHardwareFault
    {
        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// One item of the recent hardware list, keyed by its Name.
    /// </summary>
    [DataContract]
    public class PlatformRegisterInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string PlatformType { get; set; }

        [DataMember]
        public bool IsPeripheral { get; set; }
    }

    /// <summary>
    /// The items of the recent hardware list that were added, changed and removed.
    /// </summary>
    [DataContract]
    public class RecentHardwareInfo
    {
        [DataMember]
        public List<PlatformRegisterInfo> Added { get; set; }

        [DataMember]
        public List<PlatformRegisterInfo> Changed { get; set; }

        [DataMember]
        public List<PlatformRegisterInfo> Removed { get; set; }
    }
}
