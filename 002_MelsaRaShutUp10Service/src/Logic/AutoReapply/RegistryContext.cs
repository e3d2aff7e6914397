using MelsaRa.ShutUp10.Lib.Engine.Logic;

namespace MelsaRa.ShutUp10.Service.Logic.AutoReapply
{
    /// <summary>
    /// Provides context for registry monitoring and application, determining whether to use user hive or machine hive.
    /// This class acts as a bridge between MIREVIK's RegKeyType system and the service's user-aware monitoring.
    /// </summary>
    internal class RegistryContext 
    {
        /// <summary>
        /// True if targeting user hive, false if targeting machine hive.
        /// </summary>
        public bool IsUserHive { get; set; }
        
        /// <summary>
        /// SID of the user whose registry should be monitored (only for user hive).
        /// </summary>
        public string? UserSid { get; set; }
        
        /// <summary>
        /// Username for display purposes.
        /// </summary>
        public string? UserName { get; set; }

        /// <summary>
        /// The original MIREVIK RegKeyType to maintain compatibility.
        /// </summary>
        public RegKeyType KeyType { get; set; }

        /// <summary>
        /// Creates a context for machine hive monitoring.
        /// </summary>
        public static RegistryContext CreateMachineContext()
        {
            return new RegistryContext
            {
                IsUserHive = false,
                UserSid = null,
                UserName = null,
                KeyType = RegKeyType.LocalMachine
            };
        }

        /// <summary>
        /// Creates a context for user hive monitoring.
        /// </summary>
        /// <param name="userSid">SID of the user</param>
        /// <param name="userName">Username for display</param>
        public static RegistryContext CreateUserContext(string userSid, string userName)
        {
            return new RegistryContext
            {
                IsUserHive = true,
                UserSid = userSid,
                UserName = userName,
                KeyType = RegKeyType.CurrentUser
            };
        }

        /// <summary>
        /// Creates a context from an MIREVIK RegKeyType.
        /// </summary>
        /// <param name="keyType">The MIREVIK registry key type</param>
        /// <param name="userSid">Optional user SID for CurrentUser type</param>
        /// <param name="userName">Optional username for CurrentUser type</param>
        public static RegistryContext CreateFromRegKeyType(RegKeyType keyType, string? userSid = null, string? userName = null)
        {
            // Only a CurrentUser type with a non-empty SID gives a user context. Any other key
            // type, or CurrentUser without a SID, falls back to the machine context, so a missing
            // SID quietly targets the machine hive.
            if (keyType == RegKeyType.CurrentUser && !string.IsNullOrEmpty(userSid))
            {
                // A null user name is shown as "Unknown"; the SID alone picks the hive.
                return CreateUserContext(userSid, userName ?? "Unknown");
            }
            
            return CreateMachineContext();
        }

        public override string ToString()
        {
            // The properties are settable, so a user context can lose its SID; it then prints as
            // "Machine", the same way CreateFromRegKeyType would treat it.
            if (IsUserHive && !string.IsNullOrEmpty(UserSid))
            {
                return $"User: {UserName} (SID: {UserSid})";
            }
            return "Machine";
        }
    }
}
