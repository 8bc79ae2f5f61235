/*
 * Deforms a skinned mesh on the CPU and draws the result without a SkinnedMeshRenderer. OnEnable
 * asks SysResource to cache the named DataSkinnedMesh, and once it is ready fetches it, builds the
 * working arrays and runs a first pose. Each Update then resets the bones to the base pose, writes
 * one sample of the chosen clip over them, composes bone matrices from parent to child, blends up
 * to four bones per vertex and pushes the vertices and normals into a private mesh. In play mode,
 * LateUpdate queues that mesh once per material, and the three LOD distances are only drawn as
 * gizmos here.
 */
using System;
using UnityEngine;

[ExecuteAlways]
public class WNDynAnimator : MonoBehaviour
{
    public bool showAnimatorVisuals = true;

    public string animatorID = "Animator_01";

    public string resDataSkinnedMesh;

    /// <summary>
    /// Clip numbers are 1-based: clip n reads bakedClips[n - 1], so any value below 1 or above the
    /// clip count falls back to the bind pose.
    /// </summary>
    public int startClipIndex = 0; // 0 = Bind Pose

    /// <summary>
    /// This is the time in seconds at which the clip is sampled; SampleAndSkin reads it on every
    /// call and does not advance it.
    /// </summary>
    public float startTime = 0f;

    public float startSpeed = 1f;

    public bool startLooped = true;

    public float lodDistance0 = 20f;

    public float lodDistance1 = 50f;

    public float lodDistance2 = 100f;

    /// <summary>
    /// These hold the per-bone local pose, one entry per bone, and are overwritten each frame.
    /// boneMatrices holds the same bones' skinning matrices.
    /// </summary>
    private Vector3[] positions;
    private Quaternion[] rotations;
    private Vector3[] scales;
    private Matrix4x4[] boneMatrices;
    private Mesh runtimeMesh;
    private Vector3[] originalVerts;
    private Vector3[] skinnedVerts;
    private Vector3[] originalNormals;
    private Vector3[] skinnedNormals;
    private DataSkinnedMesh skinnedMeshAsset;

    private void OnEnable()
    {
        // Everything that needs the asset runs inside the callback, so until the resource is
        // cached skinnedMeshAsset stays null and SampleAndSkin and DrawMesh return early.
        SysResource.CacheResource(
            resDataSkinnedMesh,
            () =>
            {
                skinnedMeshAsset = SysResource.GetResource<DataSkinnedMesh>(resDataSkinnedMesh);
                Initialize();
                SampleAndSkin();
            }
        );
    }

    private void OnValidate()
    {
        // New one
        if (string.IsNullOrWhiteSpace(animatorID))
        {
            // The new ID is "Animator_" followed by the first four hex characters of a GUID.
            animatorID = "Animator_" + Guid.NewGuid().ToString("N").Substring(0, 4);
        }
        else
        {
            // Duplicate
            WNDynAnimator[] animators = FindObjectsByType<WNDynAnimator>(FindObjectsSortMode.None);
            bool hasConflict = false;
            foreach (var anim in animators)
            {
                if (anim != this && anim.animatorID == this.animatorID)
                {
                    hasConflict = true;
                    break;
                }
            }

            if (hasConflict)
            {
                animatorID = "Animator_" + Guid.NewGuid().ToString("N").Substring(0, 4);
            }
        }
    }

    private void Initialize()
    {
        if (skinnedMeshAsset == null)
        {
            return;
        }

        // The base arrays are cloned because ApplyClip writes into positions, rotations and scales
        // each frame; writing into the asset's own arrays would alter the base pose that
        // ResetToBasePose restores.
        positions = (Vector3[])skinnedMeshAsset.baseLocalPositions.Clone();
        rotations = (Quaternion[])skinnedMeshAsset.baseLocalRotations.Clone();
        scales = (Vector3[])skinnedMeshAsset.baseLocalScales.Clone();
        // There is one matrix per bone. ComputeBoneMatrices also indexes bindposes and
        // parentIndices by the same bone index, so those must be at least this long.
        boneMatrices = new Matrix4x4[positions.Length];

        originalVerts = skinnedMeshAsset.mesh.vertices;
        skinnedVerts = new Vector3[originalVerts.Length];
        originalNormals = skinnedMeshAsset.mesh.normals;
        skinnedNormals = new Vector3[originalNormals.Length];

        // Mesh
        if (runtimeMesh == null)
        {
            // Built once and kept across re-initialisation; the index buffer is fixed and only
            // vertex positions and normals change per frame.
            runtimeMesh = new Mesh();
            // MarkDynamic tells Unity the buffers will be rewritten often.
            runtimeMesh.MarkDynamic(); // crucial optimization for frequent updates
            runtimeMesh.vertices = originalVerts;
            runtimeMesh.normals = originalNormals;
            runtimeMesh.uv = skinnedMeshAsset.mesh.uv;
            // Each submesh keeps its own triangles, so that material i draws submesh i.
            runtimeMesh.subMeshCount = skinnedMeshAsset.mesh.subMeshCount;
            for (int s = 0; s < skinnedMeshAsset.mesh.subMeshCount; s++)
            {
                runtimeMesh.SetTriangles(skinnedMeshAsset.mesh.GetTriangles(s), s);
            }
        }
    }

    void Update()
    {
        SampleAndSkin();
    }

    public void SampleAndSkin()
    {
        if (skinnedMeshAsset == null)
        {
            return;
        }

        // For example, with 3 baked clips, startClipIndex 3 plays bakedClips[2], while 4 shows the
        // bind pose.
        if (startClipIndex > 0 && startClipIndex <= skinnedMeshAsset.bakedClips.Length)
        {
            BakedClip clip = skinnedMeshAsset.bakedClips[startClipIndex - 1];
            // The pose is reset before the clip is applied because a clip may drive only some
            // channels. Any bone or axis it leaves out keeps its base value instead of last
            // frame's.
            ResetToBasePose();
            ApplyClip(clip, startTime);
        }
        else
        {
            ResetToBasePose(); // Bind Pose
        }

        // The bones must be posed before the matrices are built, and the matrices must exist
        // before SkinVertices reads them.
        ComputeBoneMatrices();
        SkinVertices();

        // Apply vertices to mesh
        runtimeMesh.vertices = skinnedVerts;
        runtimeMesh.normals = skinnedNormals;
        runtimeMesh.RecalculateBounds();
    }

    private void ResetToBasePose()
    {
        if (positions == null || rotations == null || scales == null)
        {
            // On this path the arrays are rebuilt from the base pose and the caller's clip sample
            // is skipped for this call.
            Initialize();
            return;
        }

        for (int i = 0; i < positions.Length; i++)
        {
            positions[i] = skinnedMeshAsset.baseLocalPositions[i];
            rotations[i] = skinnedMeshAsset.baseLocalRotations[i];
            scales[i] = skinnedMeshAsset.baseLocalScales[i];
        }
    }

    private void ApplyClip(BakedClip clip, float t)
    {
        // The sample index is the time times the rate, truncated and clamped to the first
        // property's sample count. For example, t = 0.5 at 30 samples per second gives 15; with
        // only 10 samples this is clamped to 9. Every property is read at this same index.
        int index = Mathf.Clamp((int)(t * clip.sampleRate), 0, clip.properties[0].samples.Length - 1);
        foreach (var prop in clip.properties)
        {
            float val = prop.samples[index];
            switch (prop.property)
            {
                case BoneProperty.PosX:
                    positions[prop.boneIndex].x = val;
                    break;
                case BoneProperty.PosY:
                    positions[prop.boneIndex].y = val;
                    break;
                case BoneProperty.PosZ:
                    positions[prop.boneIndex].z = val;
                    break;
                case BoneProperty.RotX:
                    rotations[prop.boneIndex].x = val;
                    break;
                case BoneProperty.RotY:
                    rotations[prop.boneIndex].y = val;
                    break;
                case BoneProperty.RotZ:
                    rotations[prop.boneIndex].z = val;
                    break;
                case BoneProperty.RotW:
                    rotations[prop.boneIndex].w = val;
                    break;
                case BoneProperty.ScaleX:
                    scales[prop.boneIndex].x = val;
                    break;
                case BoneProperty.ScaleY:
                    scales[prop.boneIndex].y = val;
                    break;
                case BoneProperty.ScaleZ:
                    scales[prop.boneIndex].z = val;
                    break;
            }
        }

        // Rotation components are written one at a time and may not form a unit quaternion, so
        // each one is renormalised before Matrix4x4.TRS uses it.
        for (int i = 0; i < rotations.Length; i++)
        {
            rotations[i] = Quaternion.Normalize(rotations[i]);
        }
    }

    private void ComputeBoneMatrices()
    {
        for (int i = 0; i < positions.Length; i++)
        {
            Matrix4x4 localTransform = Matrix4x4.TRS(positions[i], rotations[i], scales[i]);
            // A parent's matrix must already be final when its child is reached, so every
            // parentIndices entry must be lower than its own index, or -1 for a root.
            boneMatrices[i] =
                (skinnedMeshAsset.parentIndices[i] == -1)
                    ? localTransform
                    : boneMatrices[skinnedMeshAsset.parentIndices[i]] * localTransform;
        }

        // Bind poses are applied in a second pass. Multiplying them in during the first loop would
        // carry each parent's bind pose into its children's world transforms.
        for (int i = 0; i < boneMatrices.Length; i++)
        {
            boneMatrices[i] *= skinnedMeshAsset.bindposes[i];
        }
    }

    private void SkinVertices()
    {
        for (int i = 0; i < skinnedVerts.Length; i++)
        {
            BoneWeight bw = skinnedMeshAsset.boneWeights[i];
            Vector3 v = originalVerts[i];
            // The four weighted bone transforms are summed. If the weights do not add up to 1, the
            // vertex is scaled toward or away from the origin.
            skinnedVerts[i] =
                boneMatrices[bw.boneIndex0].MultiplyPoint3x4(v) * bw.weight0
                + boneMatrices[bw.boneIndex1].MultiplyPoint3x4(v) * bw.weight1
                + boneMatrices[bw.boneIndex2].MultiplyPoint3x4(v) * bw.weight2
                + boneMatrices[bw.boneIndex3].MultiplyPoint3x4(v) * bw.weight3;
        }

        // Normals turn with the same blend, without translation, so shading follows the pose.
        for (int i = 0; i < skinnedNormals.Length; i++)
        {
            BoneWeight bw = skinnedMeshAsset.boneWeights[i];
            Vector3 n = originalNormals[i];
            skinnedNormals[i] = (
                boneMatrices[bw.boneIndex0].MultiplyVector(n) * bw.weight0
                + boneMatrices[bw.boneIndex1].MultiplyVector(n) * bw.weight1
                + boneMatrices[bw.boneIndex2].MultiplyVector(n) * bw.weight2
                + boneMatrices[bw.boneIndex3].MultiplyVector(n) * bw.weight3).normalized;
        }
    }

    // Queued once a frame, before the cameras render, and drawn by each of them.
    void LateUpdate()
    {
        // Outside play mode this method queues nothing, so in the editor the mesh is only posed,
        // not drawn.
        if (!Application.isPlaying)
        {
            return;
        }

        if (!showAnimatorVisuals)
        {
            return;
        }
        DrawMesh();
    }

    public void DrawMesh()
    {
        if (skinnedMeshAsset == null || runtimeMesh == null)
        {
            return;
        }

        Matrix4x4 matrix = transform.localToWorldMatrix;

        // Material i draws submesh i; materials past the last submesh draw that one again.
        for (int i = 0; i < skinnedMeshAsset.materials.Length; i++)
        {
            Graphics.DrawMesh(runtimeMesh, matrix, skinnedMeshAsset.materials[i], gameObject.layer, null, Mathf.Min(i, runtimeMesh.subMeshCount - 1));
        }
    }

    private void OnDestroy()
    {
        // The runtime mesh is this component's own, so it goes with it.
        if (runtimeMesh != null)
        {
            DestroyImmediate(runtimeMesh);
        }
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.green;
        // Green, yellow and red spheres show lodDistance0, 1 and 2 as radii around the object.
        Gizmos.DrawWireSphere(transform.position, lodDistance0);
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, lodDistance1);
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, lodDistance2);
    }
}
