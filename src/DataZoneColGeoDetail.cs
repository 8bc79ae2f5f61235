/*
 * Zone collection of detail mesh batches. Its size counts 4 bytes per array slot, null slots
 * included, plus each non-null batch's estimate.
 */
using UnityEngine;

[System.Serializable]
public class DataZoneColGeoDetail {
    public DrawMeshBatch[] ZoneDetailMeshes;

    public long GetSize() {
        if (ZoneDetailMeshes == null) return 0;
        long size = 4 * ZoneDetailMeshes.Length;
        foreach (var m in ZoneDetailMeshes) if (m != null) size += m.GetSize();
        return size;
    }
}
