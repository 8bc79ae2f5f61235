/*
 * Zone collection of static mesh batches, sized as 4 bytes per slot (null slots included) plus the
 * estimate of each non-null batch.
 */
using UnityEngine;

[System.Serializable]
public class DataZoneColGeoStatic {
    public DrawMeshBatch[] ZoneDrawMeshes;

    public long GetSize() {
        if (ZoneDrawMeshes == null) return 0;
        long size = 4 * ZoneDrawMeshes.Length;
        foreach (var m in ZoneDrawMeshes) if (m != null) size += m.GetSize();
        return size;
    }
}
