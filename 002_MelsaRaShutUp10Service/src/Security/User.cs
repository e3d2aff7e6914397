/*
 * Looks up the current user's SID on first use, taking it from a token callback if one is given or
 * else resolving the user name on this machine, and publishes that lookup as a shared global
 * provider until Dispose clears it.
 */
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Service.Lib.Security;
using System;
using System.Security.Principal;

namespace MelsaRa.ShutUp10.Service.Security
{
    public class User : IDisposable
    {
        private readonly Lazy<string> _userSID;
        private bool disposed;

        public User(Func<SecurityIdentifier> tokenSid, string userName)
        {
            // The lookup runs once, on first access; the name is resolved when tokenSid is null or
            // returns null.
            _userSID = new Lazy<string>(() => (tokenSid?.Invoke() ?? UsernameToSid(userName))?.ToString());
            // Each new User replaces any provider registered before it.
            Globals.GetCurrentUserSID = GetCurrentUserSID;
        }

        public string GetCurrentUserSID()
        {
            return _userSID.Value;
        }

        private static SecurityIdentifier UsernameToSid(string user)
        {
            return AccountSidResolver.Resolve(user, Env.MachineName);
        }

        ~User()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Finalization leaves the global provider in place; only an explicit Dispose
                // withdraws it.
                if (disposing)
                {
                    try
                    {
                        // withdraw the shared user SID provider
                        Globals.GetCurrentUserSID = null;
                    }
                    catch { }
                }
            }

            disposed = true;
        }
    }
}
