using System;

namespace torneTec.PlatformManagement.Service.Access
{
    /// <summary>
    /// The net.tcp addresses of the services and the endpoint names of their callback services.
    /// </summary>
    public static class AddressHelper
    {
        public enum EnpointAddressType
        {
            ActivityManagerService,
            ActivityManagerCallbackService,
            ActivityManagerEvents,
            RecentHardwareManagerCallbackService
        }

        public const string ActivityManagerAddress = "net.tcp://localhost:8731/PlatformManagement/ActivityManager";
        public const string ActivityManagerSubscriptionAddress = ActivityManagerAddress + "/Subscription";
        public const string ActivityManagerEventSubscriptionAddress = ActivityManagerAddress + "/EventSubscription";

        public const string RecentHardwareManagerAddress = "net.tcp://localhost:8732/PlatformManagement/RecentHardwareManager";
        public const string RecentHardwareManagerSubscriptionAddress = RecentHardwareManagerAddress + "/Subscription";

        /// <summary>
        /// The base address of the callback service that the recent hardware manager hosts for the activity manager.
        /// </summary>
        public const string RecentHardwareManagerCallbackAddress = "net.tcp://localhost:8733/PlatformManagement/RecentHardwareManager";

        public static string GetEndpointAddress(EnpointAddressType type)
        {
            return Enum.GetName(typeof(EnpointAddressType), type);
        }
    }
}
