using UnityEngine;

[System.Serializable]
public class DrawMesh {
    public Mesh         Mesh;
    public Material     Material;

    public int          SubMeshIndex; 

    /// <summary>
    /// Counts only the 4-byte submesh index; the mesh and material are not sized.
    /// </summary>
    public long GetSize() {
        return 4;
    }
}
