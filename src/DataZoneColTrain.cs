/*
 * Zone collection of trains. Its size is the sum of every non-null train's estimate, or zero for a
 * null array.
 */
using UnityEngine;

[System.Serializable]
public class DataZoneColTrain {
    public DataDynTrain[]  DynTrains;

    public long GetSize() {
        if (DynTrains == null) return 0;
        long size = 0;
        foreach (var t in DynTrains) if (t != null) size += t.GetSize();
        return size;
    }
}
