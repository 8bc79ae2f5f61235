/*
 * Tests that a zone renderer loaded from a catalog key draws its static and detail batches,
 * skinned animators and trains, and that these move over frames. Each test builds zone data,
 * stores it in the catalog, adds the renderer, advances frames with a fixed step, and then checks
 * the recorded draw calls and the log. The constructor registers the two-bone skinned mesh first,
 * so animators and skinned train cars can resolve it. Expected tip positions and normals come from
 * closed-form rotations of that mesh's child bone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class ZoneTests : StandInScene
{
    /// <summary>
    /// Every zone under test is stored under this one key, so each AddZone call replaces the zone
    /// before it.
    /// </summary>
    private const string Key = "Zones/Test";
    private readonly Material skin = ExampleScene.NewMaterial("Skin");
    private readonly DataSkinnedMesh twoBone;

    public ZoneTests()
    {
        twoBone = ExampleScene.TwoBoneMesh(skin);
        // Animators and skinned train visuals name this key; the mesh must be in the catalog
        // before a zone asks for it.
        Addressables.Catalog[ExampleScene.SkinnedKey] = twoBone;
    }

    private RendererZone AddZone(DataZone zone)
    {
        // The renderer loads by key, so the entry has to exist before AddZone; a missing key only
        // logs a failure and draws nothing.
        Addressables.Catalog[Key] = zone;
        return ExampleScene.AddZone(Key);
    }

    /// <summary>
    /// With no arguments, the animators are null and the trains array is empty; static and detail
    /// geometry are left unset for callers to fill.
    /// </summary>
    private static DataZone Zone(DataDynAnimator[] animators = null, params DataDynTrain[] trains)
    {
        DataZone zone = ScriptableObject.CreateInstance<DataZone>();
        zone.ColDynAnimator = new DataZoneColDynAnimator { DynAnimators = animators };
        zone.ColDynTrain = new DataZoneColTrain { DynTrains = trains };
        return zone;
    }

    private DataDynAnimator Animator(int clip, float speed, bool looped, float x = 0f)
    {
        return new DataDynAnimator
        {
            resDataSkinnedMesh = ExampleScene.SkinnedKey, startClipIndex = clip, startSpeed = speed, startLooped = looped,
            locationMatrix = Matrix4x4.TRS(new Vector3(x, 0, 0), Quaternion.identity, Vector3.one),
        };
    }

    /// <summary>Where the two-bone mesh's tip vertex (0.1, 2, 0) goes with the child bone turned.</summary>
    internal static Vector3 Bent(float degrees)
    {
        float a = degrees * MathF.PI / 180f;
        // The tip (0.1, 2) is turned about the bone pivot (0, 1) in the xy plane. At 90° it lands
        // at (-1, 1.1, 0), and at 0° it stays at (0.1, 2, 0).
        return new Vector3(0.1f * MathF.Cos(a) - MathF.Sin(a), 1f + 0.1f * MathF.Sin(a) + MathF.Cos(a), 0f);
    }

    /// <summary>Gives the two-bone mesh normals along x and puts each of its triangles in a submesh of its own.</summary>
    internal static void SplitWithNormals(Mesh mesh)
    {
        // Vertex 3 appears only in the second triangle, so after the split it belongs to submesh 1
        // alone.
        mesh.normals = new[] { Vector3.right, Vector3.right, Vector3.right, Vector3.right };
        mesh.subMeshCount = 2;
        mesh.SetTriangles(new[] { 0, 2, 1 }, 0);
        mesh.SetTriangles(new[] { 1, 2, 3 }, 1);
    }

    /// <summary>Where a normal along x goes with the child bone turned.</summary>
    internal static Vector3 TurnedNormal(float degrees)
    {
        float a = degrees * MathF.PI / 180f;
        // Rotates +x about z: at 90° the result is (0, 1, 0).
        return new Vector3(MathF.Cos(a), MathF.Sin(a), 0f);
    }

    /// <summary>Each material draws its own submesh, and the tip's normal turns with the bone.</summary>
    internal static void AssertSubmeshesAndNormals(float degrees)
    {
        // Both draws must share one skinned mesh, with submesh 0 drawn before submesh 1; vertex
        // 0's normal must stay along x.
        Assert.Equal(new[] { 0, 1 }, Graphics.Draws.Select(d => d.subMeshIndex));
        Mesh drawn = Graphics.Draws[0].mesh;
        Assert.Equal(new[] { 1, 2, 3 }, drawn.GetTriangles(1));
        AssertNear(TurnedNormal(degrees), drawn.normals[3]);
        AssertNear(Vector3.right, drawn.normals[0]);
    }

    internal static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
    {
        // Uses the distance between the vectors, so all three axes count together; the default
        // tolerance is 0.001.
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");
    }

    /// <summary>
    /// The default path is an L shape: 20 units along x, then 10 along z. The default visual is a
    /// quad whose material is named "Car", and CarMatrices finds cars by that name. Passing
    /// waypoints replaces the default path.
    /// </summary>
    private static DataDynTrain Train(bool loop, float speed, float start = 0f, DataDynTrainVisual[] visuals = null, params Vector3[] waypoints)
    {
        Mesh car = ExampleScene.Quad("Car");
        return new DataDynTrain
        {
            trainSpeed = speed, trainStartTime = start, loopPath = loop, curveTension = 0.5f, handleStrength = 1f,
            waypoints = waypoints.Length > 0 ? waypoints : new[] { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(20, 0, 0), new Vector3(20, 0, 10) },
            trainVisualElements = visuals ?? new[] { new DataDynTrainVisual { drawMesh = new DrawMesh { Mesh = car, Material = ExampleScene.NewMaterial("Car") } } },
        };
    }

    /// <summary>
    /// Gives the same waypoints and loop flag to an authoring path, so expected positions and
    /// tangents can be computed with that path's own sampling methods.
    /// </summary>
    private static WNDynTrain Authoring(DataDynTrain train)
    {
        WNDynTrain path = new GameObject("Path").AddComponent<WNDynTrain>();
        path.waypoints = new List<Vector3>(train.waypoints);
        path.loopPath = train.loopPath;
        return path;
    }

    /// <summary>
    /// Takes the first matrix of every draw whose material is named "Car", so one entry stands for
    /// one drawn car.
    /// </summary>
    private static Matrix4x4[] CarMatrices() => Graphics.Draws.Where(d => d.material.name == "Car").Select(d => d.matrices[0]).ToArray();

    [Fact]
    public void ExampleZoneDrawsGeometryAnimatorAndTrainThatMove()
    {
        DataZone zone = ExampleScene.BuildZone();
        ExampleScene.AddZone(ExampleScene.ZoneKey);

        PlayFrames(3, 0.25f);
        Material stone = zone.ColGeoStatic.ZoneDrawMeshes[0].MeshData.Material;
        Assert.Equal(new[] { 1023, 477, 1 }, DrawsOf(stone).Select(d => d.matrices.Length));
        Assert.Equal(40, Graphics.Draws.Single(d => d.material.name == "Grass").matrices.Length);
        DrawCall[] skinned = Graphics.Draws.Where(d => d.material.name == "Skin").ToArray();
        Assert.Equal(2, skinned.Length);
        // The third stone draw, with its single matrix, is the moving object; comparing its
        // position one frame later shows that it moves.
        Vector3 car = DrawsOf(stone)[2].matrices[0].GetPosition();
        Vector3 tip = skinned[0].mesh.vertices[3];

        PlayFrames(1, 0.25f);
        Assert.NotEqual(car, DrawsOf(stone)[2].matrices[0].GetPosition());
        Assert.NotEqual(tip, Graphics.Draws.First(d => d.material.name == "Skin").mesh.vertices[3]);
        Assert.DoesNotContain("Error", Log);
    }

    [Fact]
    public void BatchesAreMergedSortedByMaterialMeshSubmeshAndChunked()
    {
        Material first = ExampleScene.NewMaterial("First"), second = ExampleScene.NewMaterial("Second");
        Material plain = ExampleScene.NewMaterial("Plain", instancing: false);
        Mesh meshA = ExampleScene.Quad("A"), meshB = ExampleScene.Quad("B");
        DataZone zone = Zone();
        zone.ColGeoStatic = new DataZoneColGeoStatic
        {
            ZoneDrawMeshes = new[]
            {
                ExampleScene.Batch(meshA, second, 2500), ExampleScene.Batch(meshB, first, 3, subMesh: 1),
                ExampleScene.Batch(meshA, plain, 7), ExampleScene.Batch(meshB, first, 2), ExampleScene.Batch(meshA, first, 10),
                ExampleScene.Batch(meshA, second, 5),
            },
        };
        zone.ColGeoDetail = new DataZoneColGeoDetail { ZoneDetailMeshes = new[] { ExampleScene.Batch(meshB, second, 1100), ExampleScene.Batch(meshA, second, 4) } };
        AddZone(zone);

        PlayFrames(2);
        // Each entry is split into draws of at most 1023 matrices, so 2500 becomes 1023 + 1023 +
        // 454 and 1100 becomes 1023 + 77. Draws are ordered by material, then mesh, then submesh.
        // Entries with equal keys keep their own draws, and static entries come before detail
        // ones, so "Second A 0 5" comes before "Second A 0 4". The material without instancing is
        // dropped and only logged.
        string[] expected =
        {
            "First A 0 10", "First B 0 2", "First B 1 3", "Second A 0 1023", "Second A 0 1023", "Second A 0 454", "Second A 0 5",
            "Second A 0 4", "Second B 0 1023", "Second B 0 77",
        };
        Assert.Equal(expected, Graphics.Draws.Select(d => $"{d.material.name} {d.mesh.name} {d.subMeshIndex} {d.matrices.Length}"));
        Assert.Contains("Material Plain does not support GPU instancing.", Log);
        AssertNoScriptException();
    }

    [Fact]
    public void UnknownZoneLogsAndDrawsNothing()
    {
        ExampleScene.AddZone("Zones/Missing");
        for (int frame = 0; frame < 3; frame++)
            AssertNextFrameDrawsNothing();
        Assert.Contains("[RendererZone] Failed to load Zone Data: Zones/Missing", Log);
    }

    [Fact]
    public void AnimatorsWaitForTheirMeshThenDrawTheClipAtTheirLocation()
    {
        DataDynAnimator animator = Animator(clip: 1, speed: 1f, looped: true, x: 5f);
        Material second = ExampleScene.NewMaterial("Second");
        twoBone.materials = new[] { skin, second };
        SplitWithNormals(twoBone.mesh);
        AddZone(Zone(new[] { animator }));

        // On the first frame the skinned mesh is not yet available, so nothing is drawn.
        PlayFrames(1, 0.25f);
        Assert.Empty(Graphics.Draws);

        PlayFrames(1, 0.25f);
        Assert.Equal(new[] { skin, second }, Graphics.Draws.Select(d => d.material));
        DrawCall draw = Graphics.Draws[0];
        Assert.Same(draw.mesh, Graphics.Draws[1].mesh);
        AssertNear(new Vector3(5, 0, 0), draw.matrices[0].GetPosition());
        Vector3[] vertices = draw.mesh.vertices;
        // Vertex 1 stays where it was, while the tip follows the child bone's turn.
        AssertNear(new Vector3(0.1f, 0, 0), vertices[1]);
        AssertNear(Bent(22.5f), vertices[3]);
        AssertSubmeshesAndNormals(22.5f);
    }

    [Fact]
    public void ClipTimeLoopsOrStopsAtTheEndAndAnIndexPastTheClipsPlaysClipZero()
    {
        DataDynAnimator looped = Animator(clip: 1, speed: 1f, looped: true);
        DataDynAnimator clamped = Animator(clip: 1, speed: 1f, looped: false);
        DataDynAnimator pastClips = Animator(clip: 5, speed: 0.5f, looped: true);
        AddZone(Zone(new[] { looped, clamped, pastClips }));

        // The draws follow the animator order. The looped one has wrapped back to 22.5°, the
        // clamped one holds at 90°, and clip index 5 falls back to clip 0 at half speed.
        PlayFrames(6, 0.25f);
        Vector3[] tips = Graphics.Draws.Select(d => d.mesh.vertices[3]).ToArray();
        AssertNear(Bent(22.5f), tips[0]);
        AssertNear(Bent(90f), tips[1]);
        AssertNear(Bent(45f), tips[2]);
    }

    [Fact]
    public void LoopingTrainMovesByArcLengthFromItsStartAndQueuesItsSkinnedCar()
    {
        DataDynTrainVisual[] visuals = Train(true, 0f).trainVisualElements
            .Append(new DataDynTrainVisual { visualType = DataDynTrainVisualType.SkinnedMesh, resSkinnedMesh = ExampleScene.SkinnedKey, skinnedMeshAnimationSpeed = 0.25f })
            .ToArray();
        DataDynTrain train = Train(loop: true, speed: 0.1f, start: 0.9f, visuals);
        // A one-point path draws no car, which is why the later checks expect exactly one car
        // matrix.
        DataDynTrain parked = Train(loop: true, speed: 0.1f, start: 0f, null, new Vector3(5, 0, 5));
        WNDynTrain path = Authoring(train);
        AddZone(Zone(null, train, parked));

        PlayFrames(1, 1f);
        Assert.Empty(Graphics.Draws);
        PlayFrames(2, 1f);
        Matrix4x4 car = CarMatrices().Single();
        // The start time of 0.9, advanced by 0.2, wraps past 1 to a loop time of 0.1. The third
        // matrix column is the car's forward axis and is compared with the path tangent.
        AssertNear(path.GetPointAtLoopTime(0.1f), car.GetPosition());
        AssertNear(path.GetTangentAtLoopTime(0.1f), new Vector3(car.m02, car.m12, car.m22), 0.01f);
        DrawCall skinned = Graphics.Draws.Single(d => d.material == skin);
        // An x below zero means the tip has turned well past its bind position of x = 0.1.
        Assert.True(skinned.mesh.vertices[3].x < 0f, "the skinned car plays clip 0, not the bind pose");
    }

    [Fact]
    public void OneWayTrainFollowsTheAuthoredPathAndStopsAtItsEnd()
    {
        DataDynTrain train = Train(loop: false, speed: 0.125f);
        WNDynTrain path = Authoring(train);
        AddZone(Zone(null, train));

        // At 0.125 per second the car reaches the end of the path at frame 8; frames 9 and 10
        // check that it holds there.
        for (int frame = 1; frame <= 10; frame++)
        {
            PlayFrames(1, 1f);
            AssertNear(path.GetPointAtLoopTime(frame * 0.125f), CarMatrices().Single().GetPosition());
        }
        Matrix4x4 end = CarMatrices().Single();
        AssertNear(new Vector3(20, 0, 10), end.GetPosition());
        // The final heading is +z, the direction of the last leg from (20, 0, 0) to (20, 0, 10).
        AssertNear(Vector3.forward, new Vector3(end.m02, end.m12, end.m22), 0.01f);
    }

    [Fact]
    public void ReEnabledZoneDrawsItsTrainsAgain()
    {
        RendererZone zone = AddZone(Zone(null, Train(loop: true, speed: 0.1f)));
        PlayFrames(2);
        Assert.Single(CarMatrices());

        // While the renderer is disabled, nothing is drawn; after it is enabled again, one frame
        // is enough to bring the car back.
        zone.enabled = false;
        AssertNextFrameDrawsNothing();
        zone.enabled = true;
        PlayFrames(1);
        Assert.Single(CarMatrices());
    }
}
