using System.Linq;
using UnityEngine;
using Xunit;

public class ZoneTests : StandInScene
{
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
        Vector3 car = DrawsOf(stone)[2].matrices[0].GetPosition();
        Vector3 tip = skinned[0].mesh.vertices[3];

        PlayFrames(1, 0.25f);
        Assert.NotEqual(car, DrawsOf(stone)[2].matrices[0].GetPosition());
        Assert.NotEqual(tip, Graphics.Draws.First(d => d.material.name == "Skin").mesh.vertices[3]);
        Assert.DoesNotContain("Error", Log);
    }
}
