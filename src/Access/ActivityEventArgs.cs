/*
 * Carries the ActivityInfo of one activity manager callback to the handlers of the activity events
 * raised by ActivityManagerAccess.
 */
using System;
using torneTec.PlatformManagement.Service.Contracts;

namespace torneTec.PlatformManagement.Service.Access
{
    public class ActivityEventArgs : EventArgs
    {
        public ActivityEventArgs(ActivityInfo activityInfo)
        {
            this.ActivityInfo = activityInfo;
        }

        public ActivityInfo ActivityInfo { get; private set; }
    }
}
