using System;
using UnityEngine;

/// <summary>
/// Per-car settings for one visual element placed along the train path, relative to the path point.
/// </summary>
[Serializable]
public class WNDynTrainVisual
{
    // ID
    public string animationID;

    // Offset

    public Vector3 positionOffset = Vector3.zero;

    public Vector3 rotationOffset = Vector3.zero;

    public Vector3 scaleOffset = Vector3.one;

    // Type

    public DataDynTrainVisualType visualType = DataDynTrainVisualType.Mesh;

    // Meshes

    public DrawMesh drawMesh;

    public DataSkinnedMesh skinnedMesh;

    /// <summary>
    /// Resource key for loading a skinned mesh; it sits beside the direct skinnedMesh reference.
    /// </summary>
    public string resSkinnedMesh;

    /// <summary>
    /// Zero-based index into the skinned mesh's baked clips; the zone renderer adds 1 to get the
    /// animator's clip numbering, where 0 is bind pose.
    /// </summary>
    public int skinnedMeshAnimationIndex = 0;

    public float skinnedMeshAnimationStartTime = 0f;

    public float skinnedMeshAnimationSpeed = 1f;
}
