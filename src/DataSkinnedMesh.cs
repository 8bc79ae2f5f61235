/*
 * ScriptableObject asset that holds a skinned mesh, its materials and per-bone data: paths, bind
 * poses, parent indices, base local transforms and weights, plus baked animation clips. GetSize
 * estimates only the bone arrays, bone weights and clip samples. The mesh and materials add
 * nothing to it.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEditor;


[CreateAssetMenu(fileName = "DevSkinnedMesh", menuName = "Developer/Dev Skinned Mesh")]
public class DataSkinnedMesh : ScriptableObject {
    public Mesh              mesh;
    public Material[]        materials;
    public string[]          bonePaths;
    public Matrix4x4[]       bindposes;
    public int[]             parentIndices;
    public Vector3[]         baseLocalPositions;
    public Quaternion[]      baseLocalRotations;
    public Vector3[]         baseLocalScales;
    public BoneWeight[]      boneWeights;

    // --- Baked Animation Data ---
    public BakedClip[]       bakedClips;

    public long GetSize() {
        long size = 0;
        if (bonePaths != null) foreach (var bp in bonePaths) if (bp != null) size += bp.Length * 2;
        // Each bind pose is 16 floats, so 64 bytes; two bones give 128.
        if (bindposes != null) size += bindposes.Length * 4 * 16; // 4x4 floats
        if (parentIndices != null) size += parentIndices.Length * 4;
        if (baseLocalPositions != null) size += baseLocalPositions.Length * 4 * 3;
        if (baseLocalRotations != null) size += baseLocalRotations.Length * 4 * 4;
        if (baseLocalScales != null) size += baseLocalScales.Length * 4 * 3;
        // Each weight counts as 32 bytes: four weights and four bone indices at 4 bytes each.
        if (boneWeights != null) size += boneWeights.Length * 32; // 4 floats + 4 ints
        if (bakedClips != null) {
            foreach (var clip in bakedClips) {
                if (clip.properties != null) {
                    foreach (var prop in clip.properties) {
                        // Each property costs a fixed 8 bytes plus 4 per sample, so a property
                        // with 30 samples adds 128.
                        size += 8;
                        if (prop.samples != null) size += prop.samples.Length * 4;
                    }
                }
            }
        }
        return size;
    }
}
