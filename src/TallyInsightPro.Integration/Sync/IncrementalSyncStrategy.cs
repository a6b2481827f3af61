namespace TallyInsightPro.Integration.Sync;

/// <summary>
/// Decides which objects need re-fetching on an incremental sync, by comparing the
/// AlterIDs already stored against the ones TallyPrime currently reports.
/// </summary>
public static class IncrementalSyncStrategy
{
    /// <summary>
    /// Given the AlterIDs this client already has stored (keyed by GUID) and the
    /// AlterIDs Tally currently reports (keyed by GUID), returns the GUIDs that are
    /// either entirely new or whose stored AlterID differs from the fresh one.
    ///
    /// GUIDs that appear only in the stored set and not in the fresh set are not
    /// returned.
    /// </summary>
    public static IReadOnlyList<string> GetGuidsNeedingRefetch(
        IReadOnlyDictionary<string, long> storedAlterIdsByGuid,
        IReadOnlyDictionary<string, long> freshAlterIdsByGuid)
    {
        var guidsNeedingRefetch = new List<string>();

        // Result order follows enumeration of the fresh dictionary, and GUIDs present only in the
        // stored set are never returned.
        foreach (var (guid, freshAlterId) in freshAlterIdsByGuid)
        {
            // A new GUID or any change in AlterID triggers a refetch, including an AlterID that
            // went down.
            if (!storedAlterIdsByGuid.TryGetValue(guid, out var storedAlterId) || freshAlterId != storedAlterId)
            {
                guidsNeedingRefetch.Add(guid);
            }
        }

        return guidsNeedingRefetch;
    }
}
