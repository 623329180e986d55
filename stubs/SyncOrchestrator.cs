// Stand-in for Microsoft Sync Framework, which is not served here: see SqlSyncProvider.cs.
using System.Collections.Generic;
using System.Data;

namespace Microsoft.Synchronization;

public enum SyncDirectionOrder { Upload, Download, UploadAndDownload, DownloadAndUpload }

/// <summary>
/// Unlike the real class, these statistics hold no totals and no start or end times, only the
/// applied and failed counts for each direction.
/// </summary>
public class SyncOperationStatistics
{
    public int UploadChangesApplied { get; set; }
    public int UploadChangesFailed { get; set; }
    public int DownloadChangesApplied { get; set; }
    public int DownloadChangesFailed { get; set; }
}

public abstract class SyncProvider
{
    internal abstract List<DataTable> GetChanges();
    internal abstract (int, int) ApplyChanges(List<DataTable> changes);
}

public class SyncOrchestrator
{
    public SyncProvider LocalProvider { get; set; }
    public SyncProvider RemoteProvider { get; set; }
    public SyncDirectionOrder Direction { get; set; }

    public SyncOperationStatistics Synchronize()
    {
        SyncOperationStatistics statistics = new SyncOperationStatistics();
        // UploadAndDownload is the steps Upload, then Download; DownloadAndUpload the reverse.
        foreach (string step in Direction.ToString().Split("And"))
        {
            if (step == "Upload")
            {
                (statistics.UploadChangesApplied, statistics.UploadChangesFailed) = RemoteProvider.ApplyChanges(LocalProvider.GetChanges());
            }
            else
            {
                (statistics.DownloadChangesApplied, statistics.DownloadChangesFailed) = LocalProvider.ApplyChanges(RemoteProvider.GetChanges());
            }
        }
        return statistics;
    }
}
