// Stand-in for the host's SDK assembly VideoOS.Platform: the current user's permissions.
using System.Collections.Generic;

namespace VideoOS.Platform.Util
{
    /// <summary>The host asks its roles whether the user may perform an action on an item. Here
    /// every action is granted unless it was denied (only a test does that).</summary>
    public static class SecurityAccess
    {
        public static HashSet<string> DeniedActions { get; } = new HashSet<string>();

        public static bool CheckPermission(Item item, string securityAction) => !DeniedActions.Contains(securityAction);
    }
}
