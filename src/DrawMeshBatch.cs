using UnityEngine;

[System.Serializable]
public class DrawMeshBatch {
    public DrawMesh MeshData;
    public Matrix4x4[] LocalMatrices;

    public long GetSize() {
        long size = 0;
        if (MeshData != null) size += MeshData.GetSize();
        if (LocalMatrices != null) size += LocalMatrices.Length * 16 * 4;
        return size;
    }
}
