/// <summary>
/// Serializable two-value choice between a plain mesh and a skinned mesh.
/// </summary>
[System.Serializable]
public enum DataDynTrainVisualType {
    Mesh,
    SkinnedMesh
}
