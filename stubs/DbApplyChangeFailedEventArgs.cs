// Stand-in for Microsoft Sync Framework, which is not served here: see SqlSyncProvider.cs.
using System;

namespace Microsoft.Synchronization.Data;

public enum DbConflictType { ErrorsOccurred }

public class DbSyncConflict
{
    public DbConflictType Type { get; set; }
}

public class DbApplyChangeFailedEventArgs : EventArgs
{
    public DbSyncConflict Conflict { get; set; }
    public Exception Error { get; set; }
}
