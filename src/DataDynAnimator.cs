using UnityEngine;

[System.Serializable]
public class DataDynAnimator {
    public string   animatorID;
    
    // Location
    public Matrix4x4 locationMatrix = Matrix4x4.identity;
    
    // Initial Animation
    public string   resDataSkinnedMesh;
    public int      startClipIndex;
    public float    startTime;
    public float    startSpeed;
    public bool     startLooped;

    // LOD configuration (independent from Zone LOD)
    public float    lodDistance0; // Max distance for LOD 0 (High)
    public float    lodDistance1; // Max distance for LOD 1 (Mid)
    public float    lodDistance2; // Max distance for LOD 2 (Low) / Culling distance

    public long GetSize() {
        long size = 0;
        size += 16 * 4; // Matrix4x4
        if (animatorID != null) size += animatorID.Length * 2;
        size += 3 * 4; // lodDistances
        // Four 4-byte slots, with the bool rounded up to 4: 16 bytes.
        size += 4 * 4; // startClipIndex, startTime, startSpeed, startLooped (1 byte + padding approx)
        if (resDataSkinnedMesh != null) size += resDataSkinnedMesh.Length * 2;
        // Example: empty strings give 64 + 12 + 16 = 92 bytes.
        return size;
    }
}
