using System;
using System.Collections.Generic;
using torneTec.PlatformManagement.Service.Contracts;

namespace torneTec.PlatformManagement.Service.Access.RecentHardware
{
    /// <summary>
    /// The items of the recent hardware list that a change of its file from outside added, changed and removed.
    /// </summary>
    public class RecentHardwareEventArgs : EventArgs
    {
        public List<PlatformRegisterInfo> Added { get; set; }

        public List<PlatformRegisterInfo> Changed { get; set; }

        public List<PlatformRegisterInfo> Removed { get; set; }
    }
}
