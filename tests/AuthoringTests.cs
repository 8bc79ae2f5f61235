using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class AuthoringTests : StandInScene
{
    private readonly Material skin = ExampleScene.NewMaterial("Skin"), metal = ExampleScene.NewMaterial("Metal");

    /// <summary>
    /// The asset always goes in under ExampleScene.SkinnedKey, whatever key is passed, so any other
    /// key names nothing in the catalog. The object stays inactive while the fields are set so that
    /// Awake and OnEnable, sent by SetActive(true), already see the key, clip and time.
    /// </summary>
    private WNDynAnimator AddAnimator(string key, int clip = 1, float time = 0.5f)
    {
        DataSkinnedMesh asset = ExampleScene.TwoBoneMesh(skin);
        asset.materials = new[] { skin, metal };
        Addressables.Catalog[ExampleScene.SkinnedKey] = asset;
        GameObject go = new GameObject("Animator") { layer = 5 };
        go.SetActive(false);
        go.transform.position = new Vector3(1, 2, 3);
        WNDynAnimator animator = go.AddComponent<WNDynAnimator>();
        animator.resDataSkinnedMesh = key;
        animator.startClipIndex = clip;
        animator.startTime = time;
        go.SetActive(true);
        return animator;
    }

    private static WNDynTrain AddPath(bool loop, params Vector3[] waypoints)
    {
        WNDynTrain path = new GameObject("Path").AddComponent<WNDynTrain>();
        path.loopPath = loop;
        path.waypoints = new List<Vector3>(waypoints);
        return path;
    }

    /// <summary>
    /// Three legs of 10 units each, two along x and then one along z, 30 in all.
    /// </summary>
    private static readonly Vector3[] Bend = { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(20, 0, 0), new Vector3(20, 0, 10) };

    [Fact]
    public void AnimatorLoadsItsMeshAndDrawsItPosedAtItsTransform()
    {
        WNDynAnimator animator = AddAnimator(ExampleScene.SkinnedKey);
        ZoneTests.SplitWithNormals(((DataSkinnedMesh)Addressables.Catalog[ExampleScene.SkinnedKey]).mesh);
        PlayFrames(1);

        // One draw per material in the asset's material order, each on layer 5 and at the
        // transform's matrix.
        Assert.Equal(new[] { skin, metal }, Graphics.Draws.Select(d => d.material));
        Assert.All(Graphics.Draws, d => Assert.Equal(5, d.layer));
        Assert.Equal(animator.transform.localToWorldMatrix, Graphics.Draws[0].matrices[0]);
        ZoneTests.AssertNear(ZoneTests.Bent(45f), Graphics.Draws[0].mesh.vertices[3]);
        ZoneTests.AssertSubmeshesAndNormals(45f);
    }

    [Fact]
    public void AnimatorShowsBindPoseForClipZeroOrPastTheClipsAndDrawsOnlyWhenShownInPlayMode()
    {
        WNDynAnimator animator = AddAnimator(ExampleScene.SkinnedKey);
        // Clip 0 and clip 2 must both leave vertex 3 at (0.1, 2, 0), the unposed spot. The index
        // is changed after activation, so the next frame must pick it up.
        foreach (int clip in new[] { 0, 2 })
        {
            animator.startClipIndex = clip;
            PlayFrames(1);
            ZoneTests.AssertNear(new Vector3(0.1f, 2, 0), Graphics.Draws[0].mesh.vertices[3]);
        }

        animator.showAnimatorVisuals = false;
        AssertNextFrameDrawsNothing();

        animator.showAnimatorVisuals = true;
        Application.isPlaying = false;
        AssertNextFrameDrawsNothing();
    }

    [Fact]
    public void AnimatorWithAnUnknownKeyLogsAndDrawsNothing()
    {
        AddAnimator("Skinned/Missing");
        PlayFrames(2);

        Assert.Empty(Graphics.Draws);
        Assert.Contains("[SysResource] CacheResource: Failed to load 'Skinned/Missing'", Log);
        AssertNoScriptException();
    }

    [Fact]
    public void AnimatorIdsAreKeptNonBlankAndUnique()
    {
        // Both animators start with the same id. Validating the second renames it to Animator_
        // plus four hex digits, and validating the first then yields Animator_01. A blank id
        // counts as missing and is replaced.
        WNDynAnimator first = AddAnimator(ExampleScene.SkinnedKey), second = AddAnimator(ExampleScene.SkinnedKey);
        Assert.Equal(first.animatorID, second.animatorID);

        second.gameObject.SendMessage("OnValidate");
        Assert.Matches(new Regex("^Animator_[0-9a-f]{4}$"), second.animatorID);
        Assert.NotEqual(first.animatorID, second.animatorID);
        first.gameObject.SendMessage("OnValidate");
        Assert.Equal("Animator_01", first.animatorID);

        first.animatorID = " ";
        first.gameObject.SendMessage("OnValidate");
        Assert.Matches(new Regex("^Animator_[0-9a-f]{4}$"), first.animatorID);
    }

    [Fact]
    public void AnimatorGizmosShowTheThreeLodSpheres()
    {
        WNDynAnimator animator = AddAnimator(ExampleScene.SkinnedKey);
        animator.gameObject.SendMessage("OnDrawGizmosSelected");

        Vector3 at = animator.transform.position;
        // Three spheres centred on the animator at (1, 2, 3), with radii 20, 50 and 100 in green,
        // yellow and red, in that order.
        Assert.Equal(new[] { (at, 20f, Color.green), (at, 50f, Color.yellow), (at, 100f, Color.red) }, Gizmos.Calls);
    }

    [Fact]
    public void TrainPathRunsFromFirstToLastWaypointAtEvenSpeed()
    {
        // Legs of 2, 18 and 10 units, 30 in all. Time must be spread by distance rather than per
        // leg, so each tenth of loop time covers about 3 units.
        Vector3[] uneven = { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(20, 0, 0), new Vector3(20, 0, 10) };
        WNDynTrain path = AddPath(false, uneven);

        Assert.Equal(uneven[0], path.GetPointAtLoopTime(0f));
        ZoneTests.AssertNear(uneven[3], path.GetPointAtLoopTime(1f));
        // Length travelled by each tenth of loop time, measured along 1000 small steps.
        float[] travelled = new float[11];
        // Step i adds to slot i / 100 + 1, so steps 0 to 99 fill slot 1 and steps 900 to 999 fill
        // slot 10. Slot 0 stays zero, which is why the sum divided by 10 is the mean tenth and
        // Skip(1) leaves slot 0 out.
        for (int i = 0; i < 1000; i++)
            travelled[i / 100 + 1] += Vector3.Distance(path.GetPointAtLoopTime(i / 1000f), path.GetPointAtLoopTime((i + 1) / 1000f));
        float tenth = travelled.Sum() / 10f;
        Assert.All(travelled.Skip(1), length => Assert.Equal(tenth, length, 0.01f * tenth));
        // The last leg runs from (20, 0, 0) to (20, 0, 10), so the end tangent is +z, and tangents
        // have unit length.
        ZoneTests.AssertNear(Vector3.forward, path.GetTangentAtLoopTime(1f), 0.01f);
        Assert.Equal(1f, path.GetTangentAtLoopTime(0.3f).magnitude, 3);
    }

    [Fact]
    public void TrainPathWrapsWhenLoopingAndClampsWhenOpen()
    {
        WNDynTrain path = AddPath(true, Bend);
        // Looping wraps time by whole loops, so 1.25 lands on 0.25 and -0.25 on 0.75; open paths
        // clamp to the first and last waypoints instead.
        ZoneTests.AssertNear(path.GetPointAtLoopTime(0.25f), path.GetPointAtLoopTime(1.25f));
        ZoneTests.AssertNear(path.GetPointAtLoopTime(0.75f), path.GetPointAtLoopTime(-0.25f));

        path.loopPath = false;
        ZoneTests.AssertNear(Bend[3], path.GetPointAtLoopTime(1.25f));
        Assert.Equal(Bend[0], path.GetPointAtLoopTime(-0.25f));
    }

    [Fact]
    public void DegenerateTrainPathsStayOnTheirOnlySpot()
    {
        Vector3 spot = new Vector3(3, 1, 2);
        // No waypoints gives the origin and one waypoint gives that waypoint. Coincident waypoints
        // give the shared spot, with forward as the tangent since no direction exists.
        Assert.Equal(Vector3.zero, AddPath(true).GetPointAtLoopTime(0.5f));
        Assert.Equal(spot, AddPath(true, spot).GetPointAtLoopTime(0.5f));
        WNDynTrain overlapping = AddPath(false, spot, spot, spot);
        Assert.Equal(spot, overlapping.GetPointAtLoopTime(0.7f));
        Assert.Equal(Vector3.forward, overlapping.GetTangentAtLoopTime(0.7f));
    }

    [Fact]
    public void SettingsHoldersCanBeAddedToAScene()
    {
        GameObject go = new GameObject("Zone");
        go.AddComponent<WNZone>();
        go.AddComponent<WNColGeoStatic>();
        go.AddComponent<WNColGeoDetail>();
        go.AddComponent<WNColDynAnimator>();
        go.AddComponent<WNColDynTrain>();
        go.AddComponent<DevSkinnedMeshBaker>();
        AddPath(true, Bend).trainVisualElements = new[] { new WNDynTrainVisual() };
        PlayFrames(2);

        Assert.Empty(Graphics.Draws);
        AssertNoScriptException();
    }

    [Fact]
    public void DetailDrawsItsMatricesInCallsOfAtMost1023()
    {
        WNGeoDetail detail = new GameObject("Detail").AddComponent<WNGeoDetail>();
        detail.drawMesh = ExampleScene.Quad("Grass");
        detail.drawMaterial = ExampleScene.NewMaterial("Grass");
        detail.matrices.AddRange(ExampleScene.Batch(detail.drawMesh, detail.drawMaterial, 2500).LocalMatrices);
        PlayFrames(1);

        // The 2500 matrices split in order as 1023 + 1023 + 454, so the second call starts with
        // matrix 1023.
        Assert.Equal(new[] { 1023, 1023, 454 }, Graphics.Draws.Select(d => d.matrices.Length));
        Assert.Equal(detail.matrices[1023], Graphics.Draws[1].matrices[0]);
    }

    [Fact]
    public void DetailDrawsNothingWhenOffOrIncomplete()
    {
        WNGeoDetail detail = new GameObject("Detail").AddComponent<WNGeoDetail>();
        Mesh mesh = ExampleScene.Quad("Grass");
        Material material = ExampleScene.NewMaterial("Grass");
        detail.drawMesh = mesh;
        detail.drawMaterial = material;
        // With no matrices yet, nothing is drawn. After that, drawDetails off, a null mesh or a
        // null material must each stop drawing on its own.
        AssertNextFrameDrawsNothing();

        detail.matrices.Add(Matrix4x4.identity);
        detail.drawDetails = false;
        AssertNextFrameDrawsNothing();
        detail.drawDetails = true;
        detail.drawMesh = null;
        AssertNextFrameDrawsNothing();
        detail.drawMesh = mesh;
        detail.drawMaterial = null;
        AssertNextFrameDrawsNothing();
        AssertNoScriptException();
    }
}
