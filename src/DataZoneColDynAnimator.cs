/*
 * Zone collection of animators. Its size is the sum of each non-null animator's estimate, or zero
 * when the array is null.
 */
using UnityEngine;

[System.Serializable]
public class DataZoneColDynAnimator {
    public DataDynAnimator[] DynAnimators;

    public long GetSize() {
        if (DynAnimators == null) return 0;
        long size = 0;
        foreach (var a in DynAnimators) if (a != null) size += a.GetSize();
        return size;
    }
}
