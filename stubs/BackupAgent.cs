// Stand-in for the local backup agent, a Windows service that isn't here: it keeps the
// installations of the clients that connect to it.
using System;
using System.Collections.Generic;

namespace SOSOnlineBackup.Client.Library
{
    public static class BackupAgent
    {
        private static readonly HashSet<Guid> _installations = new HashSet<Guid>();

        public static bool Connect(Guid installationId)
        {
            lock (_installations)
            {
                _installations.Add(installationId);
                return true;
            }
        }
    }
}
