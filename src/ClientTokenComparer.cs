using System.Collections.Generic;
using torneTec.PlatformManagement.Service.Contracts;


namespace torneTec.PlatformManagement.Service
{
    /// <summary>
    /// Clients will be compared by client id.
    /// (The ClientInfo will not be compared due to timeout-issues, so ClientInfo has always to be set.)
    /// </summary>
    public sealed class ClientTokenComparer : IEqualityComparer<ClientToken>
    {
        public bool Equals(ClientToken x, ClientToken y)
        {
            bool result = false;

            // Equal only when both tokens are non-null and share an ID; two nulls are unequal, and
            // ClientInfo is not looked at.
            if ((null != x) && (null != y))
            {
                if (x.ID == y.ID)
                {
                    result = true;
                }
            }

            return result;
        }

        public int GetHashCode(ClientToken obj)
        {
            return obj.GetHashCode();
        }
    }
}
