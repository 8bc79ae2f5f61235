using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class ResourceTests : StandInScene
{
    private readonly Material stone = ExampleScene.NewMaterial("Stone"), grass = ExampleScene.NewMaterial("Grass");
    private readonly Mesh quad = ExampleScene.Quad("Quad");

    /// <summary>
    /// Every test starts with these three assets in the catalog; Missing and Gone are never added,
    /// so they fail to load.
    /// </summary>
    public ResourceTests()
    {
        Addressables.Catalog["Stone"] = stone;
        Addressables.Catalog["Grass"] = grass;
        Addressables.Catalog["Quad"] = quad;
    }

    [Fact]
    public void BatchLoadSkipsBlankAndRepeatedKeysAndCallsBackOnceWhenAllEnded()
    {
        int calls = 0;
        // STONE points at the same asset, and since keys ignore case it shares the Stone entry, so
        // four stone-like keys make one load.
        Addressables.Catalog["STONE"] = stone;
        SysResource.CacheResources(new[] { "Stone", "Stone", "", "STONE", "Quad", "Missing" }, () => calls++);
        // No callback runs before frames do, even though the keys are already in the catalog.
        Assert.Equal(0, calls);

        PlayFrames(2);
        Assert.Equal(1, calls);
        Assert.Equal(1, Addressables.LoadCount(stone));
        Assert.Same(stone, SysResource.GetResource<Material>("stone"));
        Assert.Same(quad, SysResource.GetResource<Mesh>("Quad"));
        // The right key with the wrong type gives null.
        Assert.Null(SysResource.GetResource<Mesh>("Stone"));
        Assert.Null(SysResource.GetResource<Material>("Missing"));
        Assert.Contains("[SysResource] CacheResources: Failed to load 'Missing': ", Log);

        // With only blank keys the callback fires at once, without any frame.
        SysResource.CacheResources(new string[] { "", null }, () => calls++);
        Assert.Equal(2, calls);
    }

    [Fact]
    public void TypedBatchLoadGivesResultsInKeyOrderWithNullForFailures()
    {
        SysResource.CacheResources(new[] { "Stone", "Quad" }, null);
        PlayFrames(1);

        List<Material> results = null;
        SysResource.CacheResources<Material>(new[] { "Grass", "Quad", "Missing", "Stone", "Grass" }, r => results = r);
        PlayFrames(1);
        // Results keep key order and duplicates. Quad is a Mesh, so it gives null like Missing,
        // and Grass, asked for twice, loads once.
        Assert.Equal(new[] { grass, null, null, stone, grass }, results);
        Assert.Equal(1, Addressables.LoadCount(grass));
        Assert.Contains("[SysResource] Failed to load 'Missing': ", Log);

        // An empty key list calls back at once with an empty list.
        SysResource.CacheResources<Material>(new string[0], r => results = r);
        Assert.Empty(results);
    }

    [Fact]
    public void SingleLoadsCallBackFromTheCacheWithoutReloadingAndAfterFailures()
    {
        List<object> got = new List<object>();
        SysResource.CacheResource<Material>("Stone", m => got.Add(m));
        SysResource.CacheResource<Material>("Stone", m => got.Add(m));
        SysResource.CacheResource<Material>("Missing", m => got.Add(m));
        SysResource.CacheResource("Gone", () => got.Add("Gone"));
        SysResource.CacheResource("Grass", () => got.Add("Grass"));
        SysResource.CacheResource("Grass", () => got.Add("Grass"));
        PlayFrames(1);
        // Callbacks run in request order. A failed typed load passes null, a failed untyped load
        // still calls back, and the two pending Grass requests share one load.
        Assert.Equal(new object[] { stone, stone, null, "Gone", "Grass", "Grass" }, got);
        Assert.Equal(1, Addressables.LoadCount(grass));
        Assert.Contains("[SysResource] Failed to load Missing: ", Log);
        Assert.Contains("[SysResource] CacheResource: Failed to load 'Gone': ", Log);

        // Once cached, STONE and Stone call back at once, without a frame and without another
        // load.
        SysResource.CacheResource("STONE", () => got.Add("cached"));
        SysResource.CacheResource<Material>("Stone", m => got.Add(m));
        Assert.Equal(new object[] { stone, stone, null, "Gone", "Grass", "Grass", "cached", stone }, got);
        Assert.Equal(1, Addressables.LoadCount(stone));
    }

    [Fact]
    public void ReleaseForgetsOneKeyAndClearPoolAllOfThem()
    {
        SysResource.CacheResources(new[] { "Stone", "Grass", "Quad" }, null);
        PlayFrames(1);

        // Release ignores case and drops the load count to zero; a second release only logs a
        // warning.
        SysResource.ReleaseResource("stone");
        Assert.Equal(0, Addressables.LoadCount(stone));
        Assert.Null(SysResource.GetResource<Material>("Stone"));
        SysResource.ReleaseResource("stone");
        Assert.Contains("Warning: [SysResource] ReleaseResource('stone') not found in pool.", Log);

        SysResource.ClearPool();
        Assert.Equal(0, Addressables.LoadCount(grass) + Addressables.LoadCount(quad));
        Assert.Null(SysResource.GetResource<Mesh>("Quad"));
    }

    [Fact]
    public void SizeEstimatesAddEveryPartOfTheZone()
    {
        DataZone zone = ScriptableObject.CreateInstance<DataZone>();
        zone.ZoneID = "Z1";
        zone.ColGeoStatic = new DataZoneColGeoStatic { ZoneDrawMeshes = new[] { ExampleScene.Batch(quad, stone, 2) } };
        zone.ColGeoDetail = new DataZoneColGeoDetail { ZoneDetailMeshes = new[] { ExampleScene.Batch(quad, grass, 1) } };
        zone.ColDynAnimator = new DataZoneColDynAnimator { DynAnimators = new[] { new DataDynAnimator { animatorID = "", resDataSkinnedMesh = "" } } };
        DataDynTrainVisual car = new DataDynTrainVisual { animationID = "Car", resSkinnedMesh = "S", drawMesh = new DrawMesh() };
        DataDynTrain train = new DataDynTrain { trainID = "T", waypoints = new Vector3[2], handleScales = new float[2], trainVisualElements = new[] { car } };
        zone.ColDynTrain = new DataZoneColTrain { DynTrains = new[] { train } };

        Assert.Equal(92, zone.ColDynAnimator.DynAnimators[0].GetSize());
        Assert.Equal(6 + 52 + 2 + 4, car.GetSize());
        // The 64 equals the car's estimate above (6 + 52 + 2 + 4), and the 179 total is the train
        // figure the zone sum below uses.
        Assert.Equal(2 + 81 + 24 + 8 + 64, train.GetSize());
        // Zone 12 + 4 + 4, statics 4 + 4 + 128, details 4 + 4 + 64, animator 92, train 179.
        Assert.Equal(20 + 136 + 72 + 92 + 179, zone.GetSize());
        // Bone paths 24, bindposes 128, parents 8, base pose 24 + 32 + 24, weights 128, clip 2 * (8 + 20).
        Assert.Equal(424, ExampleScene.TwoBoneMesh(stone).GetSize());
    }
}
