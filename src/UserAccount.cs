using System.Security.Principal;

namespace LANRITOR.Common.Security
{
    public static class UserAccount
    {
        /// <summary>
        /// The local name of the world SID (S-1-1-0), "Everyone" on an English system.
        /// </summary>
        public static string GetEveryoneAccountName()
        {
            return new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).Value;
        }
    }
}
