using UnityEngine;
using UnityEngine.Rendering;

[System.Serializable]
public class DataDynTrainVisual {
    public string   animationID;
    public DataDynTrainVisualType visualType;
    
    // Position and Rotation (relative to train container, NOT to zone)
    public Vector3  positionOffset;
    public Vector3  rotationOffset;
    public Vector3  scaleOffset = Vector3.one; // Individual scale multiplier
    
    // Visual mesh data
    public DrawMesh drawMesh; // For building mesh (e.g., train body)
    public string   resSkinnedMesh; // For animated mesh (e.g., wheels, doors)
    
    // Animation for skinned mesh
    public int      skinnedMeshAnimationIndex;
    public float    skinnedMeshAnimationStartTime;
    public float    skinnedMeshAnimationSpeed = 1f;

    public long GetSize() {
        long size = 0;
        // The fixed part is 4 + 36 + 4 + 8 = 52 bytes.
        if (animationID != null) size += animationID.Length * 2;
        size += 4; // enum
        size += 3 * 4; // positionOffset
        size += 3 * 4; // rotationOffset
        size += 3 * 4; // scaleOffset
        if (resSkinnedMesh != null) size += resSkinnedMesh.Length * 2;
        size += 4; // animationIndex
        size += 2 * 4; // time, speed
        if (drawMesh != null) size += drawMesh.GetSize();
        return size;
    }
}
