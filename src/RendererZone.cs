/*
 * Draws a zone's content every frame through Unity's immediate-mode calls: batched instanced
 * static and detail meshes, CPU-skinned animated meshes, and trains that move along spline paths.
 * Awake loads the zone resource, and then any skinned mesh assets it names. It groups the static
 * and detail matrices into sorted instanced batches once, builds one RuntimeTrainState per valid
 * train, and only then sets dataLoaded so that Update starts calling Tick. Each Tick clears the
 * shared animatorGroups queues. Animators and train skinned parts then refill them before every
 * group animates and draws. Trains draw their plain meshes directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class RendererZone : MonoBehaviour
{
    public string resZoneID;
    private DataZone targetZoneData;
    private bool dataLoaded = false;
    /// <summary>
    /// Graphics.DrawMeshInstanced takes at most 1023 matrices per call, so every chunk is cut to
    /// this size.
    /// </summary>
    private const int MaxInstancesPerBatch = 1023;

    /// <summary>
    /// Filled once by BuildSortedBatches when the zone loads and only read afterwards, once per
    /// frame.
    /// </summary>
    private readonly List<CachedInstancedBatch> staticBatches = new List<CachedInstancedBatch>(64);
    private readonly List<CachedInstancedBatch> detailBatches = new List<CachedInstancedBatch>(64);
    
    /// <summary>
    /// Keyed by skinned mesh asset and shared by zone animators and train visuals. Groups are
    /// created lazily during Tick and disposed in OnDisable.
    /// </summary>
    private readonly Dictionary<DataSkinnedMesh, SkinnedAnimatorGroup> animatorGroups = new Dictionary<DataSkinnedMesh, SkinnedAnimatorGroup>(32);
    private readonly List<RuntimeTrainState> activeTrains = new List<RuntimeTrainState>(8);
    private readonly Dictionary<string, float> trainTimeOffsets = new Dictionary<string,float>(16);

    /// <summary>
    /// One per distinct material, mesh and submesh triple; every array in chunks holds between 1
    /// and MaxInstancesPerBatch matrices.
    /// </summary>
    private class CachedInstancedBatch
    {
        public Mesh mesh;
        public Material material;
        public int subMeshIndex;
        public List<Matrix4x4[]> chunks = new List<Matrix4x4[]>(8);
    }

    private void Awake()
    {
        // Everything below runs inside the callback given to CacheResource. If the zone fails to
        // load, dataLoaded stays false and this component never draws.
        SysResource.CacheResource(resZoneID, () =>
        {
            targetZoneData = SysResource.GetResource<DataZone>(resZoneID);

            if (targetZoneData == null)
            {
                Debug.LogError($"[RendererZone] Failed to load Zone Data: {resZoneID}");
                return;
            }

            BuildSortedBatches(targetZoneData.ColGeoStatic?.ZoneDrawMeshes, staticBatches);
            BuildSortedBatches(targetZoneData.ColGeoDetail?.ZoneDetailMeshes, detailBatches);

            // A set, so each asset name is requested once even when many animators or train
            // visuals share it.
            HashSet<string> requiredSkinnedMeshes = new HashSet<string>();

            if (targetZoneData.ColDynAnimator?.DynAnimators != null)
            {
                foreach (var anim in targetZoneData.ColDynAnimator.DynAnimators)
                {
                    if (anim != null && !string.IsNullOrEmpty(anim.resDataSkinnedMesh))
                        requiredSkinnedMeshes.Add(anim.resDataSkinnedMesh);
                }
            }

            if (targetZoneData.ColDynTrain?.DynTrains != null)
            {
                foreach (var train in targetZoneData.ColDynTrain.DynTrains)
                {
                    if (train?.trainVisualElements != null)
                    {
                        foreach (var vis in train.trainVisualElements)
                        {
                            if (vis != null && !string.IsNullOrEmpty(vis.resSkinnedMesh))
                                requiredSkinnedMeshes.Add(vis.resSkinnedMesh);
                        }
                    }
                }
            }

            // With no skinned meshes to fetch, the second load is skipped and the zone is marked
            // ready at once.
            if (requiredSkinnedMeshes.Count == 0)
            {
                dataLoaded = true;
                InitializeTrains();
                return;
            }

            SysResource.CacheResources(new List<string>(requiredSkinnedMeshes), () =>
            {
                // Set only after the skinned assets are cached, so RenderDynAnimator can resolve
                // them by name from the first Tick.
                dataLoaded = true;
                InitializeTrains();
            });
        });
    }

    private void BuildSortedBatches(DrawMeshBatch[] source, List<CachedInstancedBatch> output)
    {
        // Cleared first so a rebuild replaces the batches instead of appending to them.
        output.Clear();
        if (source == null) return;

        // Source batches that share a material, mesh and submesh merge into one entry here.
        Dictionary<(Material mat, Mesh mesh, int sub), CachedInstancedBatch> map = new Dictionary<(Material, Mesh, int), CachedInstancedBatch>(64);

        foreach (DrawMeshBatch batch in source)
        {
            if (batch == null || batch.MeshData?.Mesh == null) continue;

            Mesh mesh = batch.MeshData.Mesh;
            Material mat = batch.MeshData.Material;
            int sub = batch.MeshData.SubMeshIndex;

            if (mat == null || mesh == null) continue;
            // A material without instancing cannot be drawn by DrawMeshInstanced, so its batch is
            // logged and dropped.
            if (!mat.enableInstancing)
            {
                Debug.LogError($"Material {mat.name} does not support GPU instancing.");
                continue;
            }

            var key = (mat, mesh, sub);
            if (!map.TryGetValue(key, out CachedInstancedBatch cached))
            {
                cached = new CachedInstancedBatch { mesh = mesh, material = mat, subMeshIndex = sub };
                map.Add(key, cached);
            }

            Matrix4x4[] matrices = batch.LocalMatrices;
            if (matrices != null && matrices.Length > 0)
            {
                // Example: 2500 matrices become chunks of 1023, 1023 and 454, each a separate
                // copy.
                int total = matrices.Length;
                for (int i = 0; i < total; i += MaxInstancesPerBatch)
                {
                    int count = Mathf.Min(MaxInstancesPerBatch, total - i);
                    Matrix4x4[] chunk = new Matrix4x4[count];
                    Array.Copy(matrices, i, chunk, 0, count);
                    cached.chunks.Add(chunk);
                }
            }
        }

        List<(Material mat, Mesh mesh, int sub)> sortedKeys = new List<(Material, Mesh, int)>(map.Keys);
        // Orders by material, then mesh, then submesh instance IDs so consecutive draw calls share
        // state; the order holds only within this zone's list.
        sortedKeys.Sort((a, b) =>
        {
            int cmp = a.mat.GetInstanceID().CompareTo(b.mat.GetInstanceID());
            if (cmp != 0) return cmp;
            cmp = a.mesh.GetInstanceID().CompareTo(b.mesh.GetInstanceID());
            if (cmp != 0) return cmp;
            return a.sub.CompareTo(b.sub);
        });

        foreach (var key in sortedKeys)
        {
            output.Add(map[key]);
        }
    }

    private void InitializeTrains()
    {
        activeTrains.Clear();
        if (targetZoneData?.ColDynTrain?.DynTrains == null) return;

        foreach (var source in targetZoneData.ColDynTrain.DynTrains)
        {
            // A path needs at least two waypoints to form one spline segment.
            if (source == null || source.waypoints == null || source.waypoints.Length < 2) continue;
            RuntimeTrainState state = new RuntimeTrainState(source);
            activeTrains.Add(state);
            
            // An unnamed train gets a name from the count of trains accepted so far, so the third
            // accepted train becomes "train_3".
            trainTimeOffsets[source.trainID ?? ("train_" + activeTrains.Count)] = source.trainStartTime;
        }
    }

    private void Update()
    {
        if (!dataLoaded) return;
        Tick();
    }

    /// <summary>
    /// Re-enabling a loaded zone rebuilds the trains that OnDisable disposed.
    /// </summary>
    private void OnEnable()
    {
        if (dataLoaded) InitializeTrains();
    }

    /// <summary>
    /// Disposing destroys the runtime meshes; OnEnable rebuilds the trains.
    /// </summary>
    private void OnDisable()
    {
        foreach (var kvp in animatorGroups) kvp.Value.Dispose();
        animatorGroups.Clear();

        foreach (var train in activeTrains)
            train.Dispose();
        activeTrains.Clear();
    }

    /// <summary>
    /// The order matters: groups are emptied, then refilled by animators and trains, then animated
    /// and drawn in the same frame.
    /// </summary>
    private void Tick()
    {
        if (targetZoneData == null) return;

        RenderGeoStatic();
        RenderGeoDetail();

        // Only the per-frame queues are cleared; each group keeps its per-instance pose state
        // between frames.
        foreach (var group in animatorGroups.Values)
            group.ClearInstances();

        RenderDynAnimator();
        RenderDynTrains();
        RenderAnimatorGroups();
    }

    /// <summary>
    /// One instanced draw call per chunk, with no per-frame allocation.
    /// </summary>
    private void RenderGeoStatic()
    {
        for (int b = 0; b < staticBatches.Count; b++)
        {
            var batch = staticBatches[b];
            for (int c = 0; c < batch.chunks.Count; c++)
            {
                Graphics.DrawMeshInstanced(batch.mesh, batch.subMeshIndex, batch.material, batch.chunks[c]);
            }
        }
    }

    private void RenderGeoDetail()
    {
        for (int i = 0; i < detailBatches.Count; i++)
        {
            CachedInstancedBatch batch = detailBatches[i];
            for (int j = 0; j < batch.chunks.Count; j++)
            {
                Graphics.DrawMeshInstanced(batch.mesh, batch.subMeshIndex, batch.material, batch.chunks[j]);
            }
        }
    }

    private void RenderAnimatorGroups()
    {
        // Skips the per-group work when no group has anything queued this frame.
        if (animatorGroups.Count == 0) return;

        bool any = false;
        foreach (SkinnedAnimatorGroup g in animatorGroups.Values)
        {
            if (g.instances.Count > 0) { any = true; break; }
        }
        if (!any) return;

        // Every group advances by the same frame delta.
        float dt = Time.deltaTime;

        foreach (SkinnedAnimatorGroup group in animatorGroups.Values)
        {
            if (group.instances.Count == 0) continue;
            group.UpdateAnimation(dt);
            group.RenderInstances();
        }
    }

    private void RenderDynAnimator()
    {
        DataZoneColDynAnimator animators = targetZoneData.ColDynAnimator;
        if (animators == null || animators.DynAnimators == null) return;

        foreach (DataDynAnimator inst in animators.DynAnimators)
        {
            if (inst == null) continue;
            // Resolved by name every frame; an animator whose asset is not cached is skipped.
            DataSkinnedMesh asset = SysResource.GetResource<DataSkinnedMesh>(inst.resDataSkinnedMesh);
            if (asset == null) continue;

            // Groups are rebuilt here on demand, including after OnDisable has disposed and
            // cleared them.
            if (!animatorGroups.TryGetValue(asset, out SkinnedAnimatorGroup group))
            {
                group = new SkinnedAnimatorGroup(asset);
                animatorGroups.Add(asset, group);
            }

            // Queued for this frame only; Tick clears the list before the next refill.
            group.instances.Add(inst);
        }
    }

    private void RenderDynTrains()
    {
        foreach (RuntimeTrainState state in activeTrains)
        {
            if (state == null || state.Visuals == null) continue;

            // Advances the train first so that its mesh parts and skinned parts use the same
            // position this frame.
            state.UpdateTrain(Time.deltaTime);
            state.RenderTrainStatic(gameObject.layer);
            state.QueueSkinnedVisuals(animatorGroups);
        }
    }
}

/// <summary>
/// Moves one train along its waypoint spline at a speed that stays constant along the path's
/// length. It draws the mesh visuals directly and hands the skinned visuals to the zone's animator
/// groups.
/// </summary>
internal class RuntimeTrainState : IDisposable
{
    public DataDynTrain Source { get; private set; }
    public DataDynTrainVisual[] Visuals => Source.trainVisualElements;

    /// <summary>
    /// A normalized position along the path's arc length, with 0 at the first waypoint and 1 at the
    /// end of the last segment.
    /// </summary>
    private float time;
    private float totalLength;
    private const int kSamplesPerSegment = 50;

    /// <summary>
    /// Running length after each sample, starting with 0, so it never decreases and
    /// FindCumulativeIndex can binary search it.
    /// </summary>
    private readonly List<float> cumulativeLengths = new List<float>();
    /// <summary>
    /// Keeps one animator object per visual so the receiving group finds the same pose state every
    /// frame.
    /// </summary>
    private readonly Dictionary<DataDynTrainVisual, DataDynAnimator> animCache = new Dictionary<DataDynTrainVisual, DataDynAnimator>(32);
    private readonly Dictionary<DataDynTrainVisual, float> animPlaybackTime = new Dictionary<DataDynTrainVisual, float>(32);

    public RuntimeTrainState(DataDynTrain data)
    {
        Source = data;
        // The table must exist before any call to GetPointAtTime, which reads it.
        RebuildArcLengthTable();
        time = data.trainStartTime;
    }

    /// <summary>
    /// Only the lookup tables are cleared; the runtime meshes belong to the animator groups.
    /// </summary>
    public void Dispose()
    {
        cumulativeLengths.Clear();
        animCache.Clear();
        animPlaybackTime.Clear();
    }

    public void UpdateTrain(float dt)
    {
        // Speed is a fraction of the path per second: a speed of 0.1 with a delta of 0.5 adds
        // 0.05.
        time += Source.trainSpeed * dt;
        // Looping paths wrap past 1 and repeat as needed for large steps. One-way paths clamp, so
        // the train stops at the end.
        if (Source.loopPath)
        {
            while (time > 1f) time -= 1f;
        }
        else
        {
            time = Mathf.Clamp01(time);
        }
    }

    public void RenderTrainStatic(int layer)
    {
        Vector3 trainPos = GetPointAtTime(time);
        // The tangent gives the heading, with world up fixing the roll.
        Quaternion trainRot = Quaternion.LookRotation(GetTangentAtTime(time), Vector3.up);
        // The path is built in the train's own space, and this matrix places the whole result.
        Matrix4x4 worldMatrix = Source.locationMatrix;

        for (int i = 0; i < Visuals.Length; i++)
        {
            DataDynTrainVisual v = Visuals[i];
            if (v == null || v.visualType != DataDynTrainVisualType.Mesh) continue;
            if (v.drawMesh?.Mesh == null || v.drawMesh.Material == null) continue;

            Quaternion rot = trainRot * Quaternion.Euler(v.rotationOffset);
            // Visual offsets live in the train's frame, so they turn with the heading.
            Vector3 pos = trainPos + trainRot * v.positionOffset;
            Vector3 scale = v.scaleOffset;

            Matrix4x4 localMatrix = Matrix4x4.TRS(pos, rot, scale);
            Matrix4x4 finalMatrix = worldMatrix * localMatrix;

            // Keeps an out-of-range submesh index inside the mesh.
            int subMesh = Mathf.Clamp(v.drawMesh.SubMeshIndex, 0, v.drawMesh.Mesh.subMeshCount - 1);

            Graphics.DrawMesh(
                v.drawMesh.Mesh,
                finalMatrix,
                v.drawMesh.Material,
                layer,
                null,
                subMesh);
        }
    }

    public void QueueSkinnedVisuals(Dictionary<DataSkinnedMesh, SkinnedAnimatorGroup> animatorGroups)
    {
        Vector3 trainPos = GetPointAtTime(time);
        Quaternion trainRot = Quaternion.LookRotation(GetTangentAtTime(time), Vector3.up);
        Matrix4x4 worldMatrix = Source.locationMatrix;

        for (int i = 0; i < Visuals.Length; i++)
        {
            DataDynTrainVisual v = Visuals[i];
            if (v == null || v.visualType != DataDynTrainVisualType.SkinnedMesh) continue;

            DataSkinnedMesh skinnedAsset = SysResource.GetResource<DataSkinnedMesh>(v.resSkinnedMesh);
            if (skinnedAsset == null) continue;

            if (!animatorGroups.TryGetValue(skinnedAsset, out SkinnedAnimatorGroup group))
            {
                group = new SkinnedAnimatorGroup(skinnedAsset);
                animatorGroups.Add(skinnedAsset, group);
            }

            if (!animCache.TryGetValue(v, out DataDynAnimator inst))
            {
                // startClipIndex is stored one higher because SkinnedAnimatorGroup subtracts one.
                // An animation index of 0 becomes 1 and plays clip 0.
                inst = new DataDynAnimator
                {
                    resDataSkinnedMesh = v.resSkinnedMesh,
                    startClipIndex = v.skinnedMeshAnimationIndex + 1,
                    startTime = v.skinnedMeshAnimationStartTime,
                    startSpeed = v.skinnedMeshAnimationSpeed,
                    startLooped = true
                };
                animCache[v] = inst;
                animPlaybackTime[v] = 0f;
            }

            // Playback accumulates per visual at the visual's own speed, starting at 0 when the
            // animator is first created.
            float playback = animPlaybackTime[v];
            playback += Time.deltaTime * v.skinnedMeshAnimationSpeed;
            animPlaybackTime[v] = playback;
            inst.startTime = v.skinnedMeshAnimationStartTime + playback;

            Quaternion rot = trainRot * Quaternion.Euler(v.rotationOffset);
            Vector3 pos = trainPos + trainRot * v.positionOffset;
            Vector3 scale = v.scaleOffset;

            Matrix4x4 localMatrix = Matrix4x4.TRS(pos, rot, scale);
            // Built the same way as the mesh visuals, so skinned and mesh parts stay aligned.
            inst.locationMatrix = worldMatrix * localMatrix;

            group.instances.Add(inst);
        }
    }

    /// <summary>
    /// Samples each segment 50 times. A one-way path with 4 waypoints has 3 segments, giving 151
    /// entries; a looping path gets 4 segments and 201 entries.
    /// </summary>
    private void RebuildArcLengthTable()
    {
        cumulativeLengths.Clear();
        totalLength = 0f;

        Vector3[] pts = Source.waypoints;
        // A looping path adds a closing segment from the last waypoint back to the first.
        int count = Source.loopPath ? pts.Length : pts.Length - 1;

        cumulativeLengths.Add(0f);
        Vector3 prev = GetSplinePoint(0, 0f);

        for (int s = 0; s < count; s++)
        {
            for (int step = 1; step <= kSamplesPerSegment; step++)
            {
                float t = (float)step / kSamplesPerSegment;
                Vector3 p = GetSplinePoint(s, t);
                totalLength += Vector3.Distance(prev, p);
                cumulativeLengths.Add(totalLength);
                prev = p;
            }
        }
    }

    private Vector3 GetPointAtTime(float t)
    {
        // A path of zero length stays at the first waypoint, which also avoids dividing by zero
        // below.
        if (totalLength <= 0f) return GetSplinePoint(0, 0f);

        float nt = Source.loopPath ? Mathf.Repeat(t, 1f) : Mathf.Clamp01(t);
        float targetLen = nt * totalLength;

        // Finds the sample just before the wanted length, then interpolates linearly between it
        // and the next sample.
        int idx = FindCumulativeIndex(targetLen);
        float low = cumulativeLengths[idx];
        float high = cumulativeLengths[Mathf.Min(idx + 1, cumulativeLengths.Count - 1)];
        float frac = (high > low) ? (targetLen - low) / (high - low) : 0f;

        // Converts the sample index back to a segment and a local t. For index 75 with frac 0.4,
        // the segment is 1 and t2 is 25.4/50, or 0.508.
        int segCount = Source.loopPath ? Source.waypoints.Length : Source.waypoints.Length - 1;
        int seg = Mathf.Clamp(idx / kSamplesPerSegment, 0, segCount - 1);
        float t2 = (idx - seg * kSamplesPerSegment + frac) / kSamplesPerSegment;

        return GetSplinePoint(seg, t2);
    }

    private Vector3 GetTangentAtTime(float t)
    {
        Vector3 p0 = GetPointAtTime(t);
        // The heading is a forward difference one thousandth of the path ahead.
        Vector3 p1 = GetPointAtTime(t + 0.001f);
        Vector3 dir = p1 - p0;

        // At the clamped end of a one-way path both samples coincide, so a backward difference is
        // used instead.
        if (dir.sqrMagnitude < 1e-6f)
        {
            p1 = GetPointAtTime(t - 0.001f);
            dir = p0 - p1;
        }

        return dir.normalized;
    }

    /// <summary>
    /// Keeps cumulativeLengths[low] &lt;= target. It returns at most Count-2, so idx+1 in
    /// GetPointAtTime is a valid entry.
    /// </summary>
    private int FindCumulativeIndex(float target)
    {
        int low = 0, high = cumulativeLengths.Count - 1;
        while (low < high - 1)
        {
            int mid = (low + high) >> 1;
            if (cumulativeLengths[mid] <= target) low = mid; else high = mid;
        }
        return low;
    }

    /// <summary>
    /// Blends a straight line and a Catmull-Rom curve between waypoints i and i+1; strength 0 gives
    /// straight segments, 1 the full curve, and above 1 an overshoot of it.
    /// </summary>
    private Vector3 GetSplinePoint(int i, float t)
    {
        Vector3[] pts = Source.waypoints;
        int n = pts.Length;

        // Wraps neighbours for loops: with 4 waypoints, segment 3 uses waypoints 2, 3, 0 and 1.
        int i0 = (i - 1 + n) % n;
        int i1 = i % n;
        int i2 = (i + 1) % n;
        int i3 = (i + 2) % n;

        // On one-way paths the neighbours are clamped before any wrap, so the end segments reuse
        // their end point as the missing control point, as WNDynTrain does.
        if (!Source.loopPath)
        {
            i0 = Mathf.Clamp(i - 1, 0, n - 1);
            i1 = Mathf.Clamp(i, 0, n - 1);
            i2 = Mathf.Clamp(i + 1, 0, n - 1);
            i3 = Mathf.Clamp(i + 2, 0, n - 1);
        }

        // Missing or short handleScales count as 1 per waypoint.
        float scale1 = (Source.handleScales != null && i1 < Source.handleScales.Length) ? Source.handleScales[i1] : 1f;
        float scale2 = (Source.handleScales != null && i2 < Source.handleScales.Length) ? Source.handleScales[i2] : 1f;
        // Example: scales 1 and 2 at t 0.5, handleStrength 1 and curveTension 0.25 give a strength
        // of 1.125.
        float strength = Mathf.Lerp(scale1, scale2, Mathf.Clamp01(t)) * Source.handleStrength * (1f - Source.curveTension);

        Vector3 p0 = pts[i0];
        Vector3 p1 = pts[i1];
        Vector3 p2 = pts[i2];
        Vector3 p3 = pts[i3];

        float t2 = t * t;
        float t3 = t2 * t;

        // The uniform Catmull-Rom polynomial, which equals p1 at t 0 and p2 at t 1.
        Vector3 catmull = 0.5f * (
            2f * p1 +
            (-p0 + p2) * t +
            (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
            (-p0 + 3f * p1 - 3f * p2 + p3) * t3
        );

        Vector3 linear = Vector3.Lerp(p1, p2, t);
        return Vector3.LerpUnclamped(linear, catmull, strength);
    }
}

/// <summary>
/// Poses and skins each queued instance of one skinned mesh asset on the CPU into its own runtime
/// Mesh, then draws it with every material.
/// </summary>
public class SkinnedAnimatorGroup
{
    public DataSkinnedMesh asset;
    public List<DataDynAnimator> instances = new List<DataDynAnimator>(64);

    /// <summary>
    /// Keyed by object reference, so a new DataDynAnimator object each frame would allocate a fresh
    /// state and mesh.
    /// </summary>
    private Dictionary<DataDynAnimator, InstanceState> states = new Dictionary<DataDynAnimator, InstanceState>(64);

    public SkinnedAnimatorGroup(DataSkinnedMesh asset) { this.asset = asset; }

    private class InstanceState
    {
        public Vector3[]     positions;
        public Quaternion[]  rotations;
        public Vector3[]     scales;
        public Matrix4x4[]   boneMatrices;
        public Vector3[]     originalVerts;
        public Vector3[]     skinnedVerts;
        public Vector3[]     originalNormals;
        public Vector3[]     skinnedNormals;
        public Mesh          runtimeMesh;
        public float currentTime;
        public int   cachedClipIndex;
    }

    private InstanceState GetOrCreateState(DataDynAnimator inst)
    {
        if (states.TryGetValue(inst, out InstanceState state))
            return state;

        state = new InstanceState();

        // Cloned so that posing one instance never writes into the asset's base arrays.
        state.positions = (Vector3[])asset.baseLocalPositions.Clone();
        state.rotations = (Quaternion[])asset.baseLocalRotations.Clone();
        state.scales    = (Vector3[])asset.baseLocalScales.Clone();
        state.boneMatrices = new Matrix4x4[state.positions.Length];

        // Mesh.vertices and Mesh.normals return new arrays, so these bind-pose copies stay
        // unchanged as the skinning source.
        state.originalVerts = asset.mesh.vertices;
        state.skinnedVerts  = new Vector3[state.originalVerts.Length];
        state.originalNormals = asset.mesh.normals;
        state.skinnedNormals  = new Vector3[state.originalNormals.Length];

        state.runtimeMesh = new Mesh();
        // The vertices and normals are rewritten every frame.
        state.runtimeMesh.MarkDynamic();
        state.runtimeMesh.hideFlags = HideFlags.DontSave;
        state.runtimeMesh.vertices = state.originalVerts;
        state.runtimeMesh.normals  = state.originalNormals;
        state.runtimeMesh.uv       = asset.mesh.uv;
        // Each submesh keeps its own triangles, so that material i draws submesh i.
        state.runtimeMesh.subMeshCount = asset.mesh.subMeshCount;
        for (int s = 0; s < asset.mesh.subMeshCount; s++)
            state.runtimeMesh.SetTriangles(asset.mesh.GetTriangles(s), s);

        state.currentTime     = inst.startTime;
        state.cachedClipIndex = Mathf.Max(inst.startClipIndex - 1, 0);

        states.Add(inst, state);
        return state;
    }

    public void UpdateAnimation(float dt)
    {
        foreach (var inst in instances)
        {
            InstanceState state = GetOrCreateState(inst);

            // Clip indices are 1-based in the data. 0 and 1 both select clip 0, and an index past
            // the end falls back to clip 0.
            int clipIdx = Mathf.Max(inst.startClipIndex - 1, 0);
            if (clipIdx >= asset.bakedClips.Length) clipIdx = 0;

            BakedClip         clip = asset.bakedClips[clipIdx];
            BonePropertySamples[] props = clip.properties;

            state.currentTime += dt * inst.startSpeed;
            // The floor on the length keeps the modulo from dividing by zero on an empty clip.
            if (inst.startLooped)
                state.currentTime %= Mathf.Max(clip.length, 0.0001f);
            else
                state.currentTime = Mathf.Clamp(state.currentTime, 0, clip.length);

            // Example: time 1.25 at 30 samples per second gives sample 37, clamped to the sample
            // count of the first property.
            int sample = Mathf.FloorToInt(state.currentTime * clip.sampleRate);
            sample = Mathf.Clamp(sample, 0, props[0].samples.Length - 1);

            // Resets the pose each frame so bones the clip does not animate keep their base
            // values.
            for (int i = 0; i < state.positions.Length; i++)
            {
                state.positions[i] = asset.baseLocalPositions[i];
                state.rotations[i] = asset.baseLocalRotations[i];
                state.scales[i]    = asset.baseLocalScales[i];
            }

            foreach (BonePropertySamples bps in props)
            {
                float v = bps.samples[sample];
                switch (bps.property)
                {
                    case BoneProperty.PosX:   state.positions[bps.boneIndex].x = v; break;
                    case BoneProperty.PosY:   state.positions[bps.boneIndex].y = v; break;
                    case BoneProperty.PosZ:   state.positions[bps.boneIndex].z = v; break;
                    case BoneProperty.RotX:   state.rotations[bps.boneIndex].x = v; break;
                    case BoneProperty.RotY:   state.rotations[bps.boneIndex].y = v; break;
                    case BoneProperty.RotZ:   state.rotations[bps.boneIndex].z = v; break;
                    case BoneProperty.RotW:   state.rotations[bps.boneIndex].w = v; break;
                    case BoneProperty.ScaleX: state.scales[bps.boneIndex].x = v; break;
                    case BoneProperty.ScaleY: state.scales[bps.boneIndex].y = v; break;
                    case BoneProperty.ScaleZ: state.scales[bps.boneIndex].z = v; break;
                }
            }

            // The components are written one by one from samples, so they are renormalized before
            // use.
            for (int i = 0; i < state.rotations.Length; i++)
                state.rotations[i] = Quaternion.Normalize(state.rotations[i]);

            // A parent's matrix is read in the same pass, so every parent must come before its
            // children.
            for (int i = 0; i < state.positions.Length; i++)
            {
                Matrix4x4 local = Matrix4x4.TRS(state.positions[i], state.rotations[i], state.scales[i]);
                state.boneMatrices[i] = asset.parentIndices[i] == -1
                    ? local
                    : state.boneMatrices[asset.parentIndices[i]] * local;
            }

            // Bind poses are applied in a separate pass because the hierarchy pass needs the
            // parents' matrices without them.
            for (int i = 0; i < state.boneMatrices.Length; i++)
                state.boneMatrices[i] = state.boneMatrices[i] * asset.bindposes[i];

            // Blends up to four bone transforms per vertex using the weights stored at that
            // vertex's index.
            for (int i = 0; i < state.skinnedVerts.Length; i++)
            {
                BoneWeight bw = asset.boneWeights[i];
                Vector3 v    = state.originalVerts[i];

                state.skinnedVerts[i] =
                    state.boneMatrices[bw.boneIndex0].MultiplyPoint3x4(v) * bw.weight0 +
                    state.boneMatrices[bw.boneIndex1].MultiplyPoint3x4(v) * bw.weight1 +
                    state.boneMatrices[bw.boneIndex2].MultiplyPoint3x4(v) * bw.weight2 +
                    state.boneMatrices[bw.boneIndex3].MultiplyPoint3x4(v) * bw.weight3;
            }

            // Normals turn with the same blend, without translation, so shading follows the pose.
            for (int i = 0; i < state.skinnedNormals.Length; i++)
            {
                BoneWeight bw = asset.boneWeights[i];
                Vector3 n    = state.originalNormals[i];

                state.skinnedNormals[i] = (
                    state.boneMatrices[bw.boneIndex0].MultiplyVector(n) * bw.weight0 +
                    state.boneMatrices[bw.boneIndex1].MultiplyVector(n) * bw.weight1 +
                    state.boneMatrices[bw.boneIndex2].MultiplyVector(n) * bw.weight2 +
                    state.boneMatrices[bw.boneIndex3].MultiplyVector(n) * bw.weight3).normalized;
            }

            state.runtimeMesh.vertices = state.skinnedVerts;
            state.runtimeMesh.normals  = state.skinnedNormals;
            // Bounds are recomputed so culling follows the animated shape.
            state.runtimeMesh.RecalculateBounds();
        }
    }

    /// <summary>
    /// Needs UpdateAnimation first this frame, since the state lookup below throws for an instance
    /// that has no state.
    /// </summary>
    public void RenderInstances()
    {
        foreach (var inst in instances)
        {
            InstanceState state = states[inst];
            // Material i draws submesh i; materials past the last submesh draw that one again.
            for (int m = 0; m < asset.materials.Length; m++)
                Graphics.DrawMesh(state.runtimeMesh, inst.locationMatrix, asset.materials[m], 0, null, Mathf.Min(m, state.runtimeMesh.subMeshCount - 1));
        }
    }

    public void ClearInstances() { instances.Clear(); }

    /// <summary>
    /// Destroys every runtime mesh; the next frame recreates the states lazily.
    /// </summary>
    public void Dispose()
    {
        foreach (var state in states.Values)
        {
            if (state.runtimeMesh != null)
                UnityEngine.Object.DestroyImmediate(state.runtimeMesh);
        }
        states.Clear();
        instances.Clear();
    }
}
