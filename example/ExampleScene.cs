using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// Builds in code what a scene and the addressable groups would hold: meshes, materials, a two-bone
/// skinned mesh with one baked clip, and a zone that uses them.
/// </summary>
public static class ExampleScene
{
    public const string ZoneKey = "Zones/Example";
    public const string SkinnedKey = "Skinned/TwoBone";

    public static Material NewMaterial(string name, bool instancing = true)
    {
        return new Material { name = name, enableInstancing = instancing };
    }

    /// <summary>A unit quad in the xy plane.</summary>
    public static Mesh Quad(string name)
    {
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        return mesh;
    }

    public static DrawMeshBatch Batch(Mesh mesh, Material material, int count, int subMesh = 0)
    {
        Matrix4x4[] matrices = new Matrix4x4[count];
        for (int i = 0; i < count; i++)
            matrices[i] = Matrix4x4.TRS(new Vector3(i % 50, 0, i / 50), Quaternion.identity, Vector3.one);
        return new DrawMeshBatch { MeshData = new DrawMesh { Mesh = mesh, Material = material, SubMeshIndex = subMesh }, LocalMatrices = matrices };
    }

    /// <summary>
    /// A strip of two bones: vertices 0-1 at y = 0 follow the root, vertices 2-3 at y = 2 follow the
    /// child bone at y = 1. The clip "Bend" (1 s, 4 samples a second) turns the child 0 to 90 degrees
    /// about z.
    /// </summary>
    public static DataSkinnedMesh TwoBoneMesh(Material material)
    {
        DataSkinnedMesh asset = ScriptableObject.CreateInstance<DataSkinnedMesh>();
        asset.name = "TwoBone";
        asset.mesh = new Mesh { name = "TwoBoneMesh" };
        asset.mesh.vertices = new[] { new Vector3(-0.1f, 0, 0), new Vector3(0.1f, 0, 0), new Vector3(-0.1f, 2, 0), new Vector3(0.1f, 2, 0) };
        asset.mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        asset.materials = new[] { material };
        asset.bonePaths = new[] { "Root", "Root/Tip" };
        asset.parentIndices = new[] { -1, 0 };
        asset.baseLocalPositions = new[] { Vector3.zero, new Vector3(0, 1, 0) };
        asset.baseLocalRotations = new[] { Quaternion.identity, Quaternion.identity };
        asset.baseLocalScales = new[] { Vector3.one, Vector3.one };
        asset.bindposes = new[] { Matrix4x4.identity, Matrix4x4.TRS(new Vector3(0, -1, 0), Quaternion.identity, Vector3.one) };
        asset.boneWeights = new[]
        {
            new BoneWeight { boneIndex0 = 0, weight0 = 1 }, new BoneWeight { boneIndex0 = 0, weight0 = 1 },
            new BoneWeight { boneIndex0 = 1, weight0 = 1 }, new BoneWeight { boneIndex0 = 1, weight0 = 1 },
        };
        float[] rotZ = new float[5], rotW = new float[5];
        for (int i = 0; i < 5; i++)
        {
            float half = i * 22.5f * MathF.PI / 360f;
            rotZ[i] = MathF.Sin(half);
            rotW[i] = MathF.Cos(half);
        }
        asset.bakedClips = new[]
        {
            new BakedClip
            {
                clipName = "Bend", length = 1f, sampleRate = 4f,
                properties = new[]
                {
                    new BonePropertySamples { boneIndex = 1, property = BoneProperty.RotZ, samples = rotZ },
                    new BonePropertySamples { boneIndex = 1, property = BoneProperty.RotW, samples = rotW },
                },
            },
        };
        return asset;
    }

    /// <summary>A looping train around a 20 x 20 square with a mesh car and a skinned car.</summary>
    public static DataDynTrain LoopTrain(Mesh carMesh, Material carMaterial)
    {
        return new DataDynTrain
        {
            trainID = "Loop", trainSpeed = 0.1f, loopPath = true, curveTension = 0.5f, handleStrength = 1f,
            waypoints = new[] { new Vector3(0, 0, 0), new Vector3(20, 0, 0), new Vector3(20, 0, 20), new Vector3(0, 0, 20) },
            trainVisualElements = new[]
            {
                new DataDynTrainVisual { animationID = "Engine", visualType = DataDynTrainVisualType.Mesh, drawMesh = new DrawMesh { Mesh = carMesh, Material = carMaterial } },
                new DataDynTrainVisual { animationID = "Arm", visualType = DataDynTrainVisualType.SkinnedMesh, resSkinnedMesh = SkinnedKey, positionOffset = new Vector3(0, 0, -2) },
            },
        };
    }

    /// <summary>
    /// The example zone: a static batch of 1500 quads, a detail batch of 40, one animator playing
    /// "Bend" at (30, 0, 0) and the looping train; it and its skinned mesh go into the catalog.
    /// </summary>
    public static DataZone BuildZone()
    {
        Material stone = NewMaterial("Stone"), grass = NewMaterial("Grass"), skin = NewMaterial("Skin");
        Mesh quad = Quad("Quad");
        DataSkinnedMesh twoBone = TwoBoneMesh(skin);

        DataZone zone = ScriptableObject.CreateInstance<DataZone>();
        zone.ZoneID = "Example";
        zone.ColGeoStatic = new DataZoneColGeoStatic { ZoneDrawMeshes = new[] { Batch(quad, stone, 1500) } };
        zone.ColGeoDetail = new DataZoneColGeoDetail { ZoneDetailMeshes = new[] { Batch(quad, grass, 40) } };
        zone.ColDynAnimator = new DataZoneColDynAnimator
        {
            DynAnimators = new[]
            {
                new DataDynAnimator
                {
                    animatorID = "Arm_01", resDataSkinnedMesh = SkinnedKey, startClipIndex = 1, startSpeed = 1f, startLooped = true,
                    locationMatrix = Matrix4x4.TRS(new Vector3(30, 0, 0), Quaternion.identity, Vector3.one),
                },
            },
        };
        zone.ColDynTrain = new DataZoneColTrain { DynTrains = new[] { LoopTrain(Quad("Car"), stone) } };

        Addressables.Catalog[ZoneKey] = zone;
        Addressables.Catalog[SkinnedKey] = twoBone;
        return zone;
    }

    /// <summary>A zone object with RendererZone, resZoneID set before the object is activated.</summary>
    public static RendererZone AddZone(string resZoneID)
    {
        GameObject go = new GameObject("Zone");
        go.SetActive(false);
        RendererZone renderer = go.AddComponent<RendererZone>();
        renderer.resZoneID = resZoneID;
        go.SetActive(true);
        return renderer;
    }

    /// <summary>The frame's draws, one line each: mesh, material, instance count, first position.</summary>
    public static List<string> DescribeDraws()
    {
        List<string> lines = new List<string>();
        foreach (DrawCall d in Graphics.Draws)
        {
            string mesh = d.mesh.name.Length > 0 ? d.mesh.name : "runtime mesh";
            string line = $"{mesh} / {d.material.name} x{d.matrices.Length} at {d.matrices[0].GetPosition()}";
            if (!d.instanced) line += $", last vertex {d.mesh.vertices[d.mesh.vertices.Length - 1]}";
            lines.Add(line);
        }
        return lines;
    }
}
