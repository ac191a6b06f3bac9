using System.Linq;

using torneTec.PlatformManagement.Service.Contracts;

namespace torneTec.PlatformManagement.Service
{
    /// <summary>
    /// Activities conflict when they have the same activity id, 
    /// unless both check their affected items and these have no key in common.
    /// </summary>
    internal class ActivityInfoComparer
    {
        public bool Conflicting(ActivityInfo newActivity, ActivityInfo granted)
        {
            bool result = false;

            if ((null != newActivity) && (null != granted) && (newActivity.ID == granted.ID))
            {
                result = true;

                if (newActivity.CheckAffectedItems && granted.CheckAffectedItems)
                {
                    result = (null != newActivity.AffectedItems) && (null != granted.AffectedItems) &&
                             newActivity.AffectedItems.Keys.Any(key => granted.AffectedItems.ContainsKey(key));
                }
            }

            return result;
        }
    }
}
