using System.Collections.Generic;

using torneTec.PlatformManagement.Service.Contracts;

namespace torneTec.PlatformManagement.Service
{
    /// <summary>
    /// Activities will be compared by activity id.
    /// (The ActivityInfo will not be compared due to timeout-issues, so ActivityInfo has always to be set.)
    /// </summary>    
    internal class ActivityTokenComparer : IEqualityComparer<ActivityToken>
    {
        public bool Equals(ActivityToken x, ActivityToken y)
        {
            bool result = false;

            // Two tokens are equal only when both are non-null and have the same ID, so two null
            // tokens compare as unequal.
            if ((null != x) && (null != y))
            {
                result = (x.ID == y.ID);
            }

            return result;
        }

        public int GetHashCode(ActivityToken obj)
        {
            return obj.GetHashCode();
        }
    }
}
