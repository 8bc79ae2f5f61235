/*
 * ScriptableObject asset for one zone: an ID, four collections (static geometry, detail geometry,
 * animators, trains), LOD radii and a center point. Its GetSize sits at the top of a chain in
 * which each collection sums the GetSize of its own entries.
 */
using UnityEngine;

[System.Serializable]
[CreateAssetMenu(fileName = "DataZone", menuName = "Gardabex/SysScene/ZoneData")]
public class DataZone : ScriptableObject {
    [Header("Zone General")]
    public string ZoneID;
    [Header("Zone Collections")]
    public DataZoneColGeoStatic      ColGeoStatic;
    public DataZoneColGeoDetail      ColGeoDetail;
    public DataZoneColDynAnimator    ColDynAnimator;
    public DataZoneColTrain          ColDynTrain;
    [Header("Zone LOD")]
    public float[]    ZoneLODRadius = new float[1];
    public Vector3    ZoneCenter    = Vector3.zero;

    /// <summary>
    /// Byte estimate of the zone and all four collections.
    /// </summary>
    public long GetSize() {
        long size = 0;
        size += 3 * 4; // ZoneCenter (Vector3 = 3 floats)
        size += ZoneLODRadius != null ? ZoneLODRadius.Length * 4 : 0; // floats
        if (ZoneID != null) size += ZoneID.Length * 2;
        if (ColGeoStatic != null) size += ColGeoStatic.GetSize();
        if (ColGeoDetail != null) size += ColGeoDetail.GetSize();
        if (ColDynAnimator != null) size += ColDynAnimator.GetSize();
        if (ColDynTrain != null) size += ColDynTrain.GetSize();
        return size;
    }
}
