using UnityEditor;
using UnityEngine;
using UnityEngine.Rendering;

[ExecuteInEditMode]
public class DevSkinnedMeshBaker : MonoBehaviour {
    public SkinnedMeshRenderer sourceRenderer;
    public DataSkinnedMesh outputAsset;
    public AnimationClip[] clipsToBake;
    public float bakeFPS = 30f;
}
