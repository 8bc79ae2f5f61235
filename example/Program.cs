using System;
using UnityEngine;

/// <summary>
/// The host's part, as a scene and the Play button would do it: builds the example zone, a camera
/// with DebugFreeCam and DebugStats, plays a few frames and prints what each one drew.
/// </summary>
public static class Program
{
    public static void Main()
    {
        ExampleScene.BuildZone();
        RendererZone zone = ExampleScene.AddZone(ExampleScene.ZoneKey);

        GameObject cameraObject = new GameObject("Camera");
        cameraObject.SetActive(false);
        cameraObject.AddComponent<Camera>();
        DebugFreeCam freeCam = cameraObject.AddComponent<DebugFreeCam>();
        freeCam.targetList.Add(zone.transform);
        cameraObject.AddComponent<DebugStats>();
        cameraObject.transform.position = new Vector3(0, 5, -10);
        cameraObject.SetActive(true);

        for (int frame = 1; frame <= 8; frame++)
        {
            Input.SetKey(KeyCode.F1, frame == 4);
            Input.SetKey(KeyCode.F2, frame == 6);
            Host.PlayFrame(0.25f);

            Console.WriteLine($"Frame {Time.frameCount} (t = {Time.time:0.00} s){(frame == 4 ? " [F1]" : "")}{(frame == 6 ? " [F2]" : "")}");
            foreach (string line in ExampleScene.DescribeDraws())
                Console.WriteLine("  draw " + line);
            Console.WriteLine($"  camera {freeCam.mode} at {cameraObject.transform.position}");
        }

        Console.WriteLine("Overlay:");
        foreach (GUICall call in GUI.Calls)
            if (call.kind == "Label") Console.WriteLine(call.text);
    }
}
