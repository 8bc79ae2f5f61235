/*
 * Serializable record of one train: a placement matrix, its visual elements, speed, start time and
 * loop flag, and a path made of waypoints, handle scales, tension and handle strength. GetSize
 * adds a rough byte count of these fields to the estimates of every non-null visual element.
 */
using UnityEditor;
using UnityEngine;
using UnityEngine.Rendering;

[System.Serializable]
public class DataDynTrain {
    public string     trainID;
    public Matrix4x4  locationMatrix = Matrix4x4.identity;

    // Individual visual elements (wagons/engines/signs)
    public DataDynTrainVisual[] trainVisualElements;

    // Speed (constant speed along path)
    public float trainSpeed;
    public float trainStartTime;
    public bool loopPath;

    // Cubic Bezier Path
    public float curveTension;
    public float handleStrength;
    public Vector3[] waypoints;
    public float[] handleScales;

    public long GetSize() {
        long size = 0;
        size += 16 * 4; // Matrix4x4
        if (trainID != null) size += trainID.Length * 2;
        size += 4 * 4; // speed, startTime, curveTension, handleStrength
        // The bool counts as one byte here, while DataDynAnimator rounds its bool up to a
        // four-byte slot.
        size += 1; // bool
        if (waypoints != null) size += waypoints.Length * 3 * 4;
        if (handleScales != null) size += handleScales.Length * 4;
        if (trainVisualElements != null) foreach (var e in trainVisualElements) if (e != null) size += e.GetSize();
        return size;
    }
}
