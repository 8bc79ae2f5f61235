/*
 * Tests for the debug free camera and the stats overlay, each run in a fresh scene from
 * StandInScene. The helpers build an inactive camera or a bare target, then drive single frames
 * with keys held only for that frame. Each test sets Input state, plays frames through Host, and
 * checks the camera transform, its follow fields, the cursor state or the GUI calls recorded for
 * the frame. Input set directly with SetKey or SetMouseButton stays held across later frames until
 * cleared.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class DebugTests : StandInScene
{
    private static DebugFreeCam AddCamera(Vector3 position, Quaternion rotation, params Transform[] targets)
    {
        GameObject go = new GameObject("Camera");
        // The object stays inactive while its camera, targets and pose are set, so the scripts
        // find them already in place when it activates.
        go.SetActive(false);
        go.AddComponent<Camera>();
        DebugFreeCam cam = go.AddComponent<DebugFreeCam>();
        cam.targetList.AddRange(targets);
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.SetActive(true);
        return cam;
    }

    private static Transform Target(Vector3 position, float yaw = 0f)
    {
        Transform t = new GameObject("Target").transform;
        t.position = position;
        t.rotation = Quaternion.Euler(0, yaw, 0);
        return t;
    }

    private static void Frame(float deltaTime, params KeyCode[] pressed)
    {
        // Keys are held for exactly one frame, so each call gives one press and one release.
        foreach (KeyCode key in pressed) Input.SetKey(key, true);
        Host.PlayFrame(deltaTime);
        foreach (KeyCode key in pressed) Input.SetKey(key, false);
    }

    private static void AssertLooksAt(Vector3 point, Transform camera)
    {
        // Compares directions only, so how far the point lies from the camera doesn't matter.
        ZoneTests.AssertNear((point - camera.position).normalized, camera.forward, 0.01f);
    }

    [Fact]
    public void FreeCamMovesAndTurnsOnlyWhileTheRightButtonIsHeld()
    {
        DebugFreeCam cam = AddCamera(Vector3.zero, Quaternion.identity);
        // With the right button up, W moves nothing.
        Frame(0.1f, KeyCode.W);
        Assert.Equal(Vector3.zero, cam.transform.position);

        Input.SetMouseButton(1, true);
        Input.SetAxis("Mouse X", 45f);
        Frame(0.1f, KeyCode.W);
        // The camera started facing +z and ended up on +x, so the mouse turn in that frame came
        // before the move.
        ZoneTests.AssertNear(new Vector3(0.5f, 0, 0), cam.transform.position);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);

        Input.SetMouseButton(1, false);
        Frame(0.1f, KeyCode.W);
        ZoneTests.AssertNear(new Vector3(0.5f, 0, 0), cam.transform.position);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
    }

    [Fact]
    public void FreeCamKeepsItsPitchInRangeAndItsSpeedAboveTheFloor()
    {
        DebugFreeCam cam = AddCamera(Vector3.zero, Quaternion.Euler(-10f, 0, 0));
        Input.SetMouseButton(1, true);
        Frame(0.1f);
        // A pitch of -10 reads back as 350 because eulerAngles stays within 0 to 360.
        Assert.Equal(350f, cam.transform.eulerAngles.x, 2);

        Input.SetAxis("Mouse Y", -100f);
        Input.mouseScrollDelta = new Vector2(0, -100f);
        Input.SetKey(KeyCode.W, true);
        Input.SetKey(KeyCode.D, true);
        // The large Mouse Y value should push pitch to the 89 limit, and the large scroll value
        // should drive the speed down to its floor; W and D stay held into the next frame.
        Frame(1f);
        Assert.Equal(89f, cam.transform.eulerAngles.x, 2);
        Assert.Equal(0.5f, cam.transform.position.magnitude, 3);

        Vector3 before = cam.transform.position;
        Frame(1f, KeyCode.LeftShift);
        // Shift moves four times as far as the 0.5 floor step in the same second.
        Assert.Equal(2f, Vector3.Distance(before, cam.transform.position), 3);
    }

    [Fact]
    public void FollowEasesBehindTheTargetAndLooksAhead()
    {
        Transform target = Target(new Vector3(10, 0, 0), yaw: 90f);
        DebugFreeCam cam = AddCamera(Vector3.zero, Quaternion.identity, target);
        cam.lookaheadDistance = 2f;
        // The target sits at (10, 0, 0) facing +x, so this point is 6 behind it and 3 above.
        Vector3 desired = new Vector3(4, 3, 0);

        Frame(0.1f, KeyCode.F2);
        float last = Vector3.Distance(Vector3.zero, desired);
        for (int i = 0; i < 60; i++)
        {
            float distance = Vector3.Distance(cam.transform.position, desired);
            // The distance has to shrink on every frame, which rules out any overshoot while
            // easing in.
            Assert.True(distance < last || distance < 1e-4f, $"frame {i}: {distance} not below {last}");
            last = distance;
            Frame(0.1f);
        }
        ZoneTests.AssertNear(desired, cam.transform.position, 0.01f);
        // The look point is lookaheadDistance ahead of the target along its forward: 10 + 2 on x.
        AssertLooksAt(new Vector3(12, 0, 0), cam.transform);

        Input.SetMouseButton(1, true);
        Input.SetAxis("Mouse X", 45f);
        Frame(0.1f);
        // Orbiting with the right button changes followOffset, which now equals the world offset
        // from the target to the eased camera position.
        ZoneTests.AssertNear(new Vector3(-6, 3, 0), cam.followOffset);
    }

    [Fact]
    public void CinemaSwitchJumpsToAClearAngleAndRetriesSoonWhenAllAreBlocked()
    {
        Transform target = Target(new Vector3(0, 1, 0));
        GameObject wall = new GameObject("Wall");
        wall.transform.position = new Vector3(0, 1, -4);
        // The sphere covers the -z side of the target, so some switch angles are blocked.
        wall.AddComponent<SphereCollider>().radius = 2.5f;
        DebugFreeCam cam = AddCamera(new Vector3(50, 50, 50), Quaternion.identity, target);

        Frame(0.1f, KeyCode.F3);
        Vector3 shot = cam.transform.position;
        Assert.InRange(Vector3.Distance(shot, target.position), 0.5f, cam.switchRadius + cam.switchHeightRange);
        Assert.True(shot.y >= target.position.y + 0.5f);
        Assert.False(Physics.Raycast(shot, target.position - shot, Vector3.Distance(shot, target.position), ~0));
        AssertLooksAt(target.position, cam.transform);

        GameObject shell = new GameObject("Shell");
        shell.transform.position = target.position;
        shell.AddComponent<SphereCollider>().radius = 1f;
        // The shell encloses the target, so every angle is blocked and the requested switch can't
        // find a shot.
        Frame(0.1f, KeyCode.Space);
        Frame(0.05f);
        // After 0.05 s the camera still holds the last clear shot.
        Assert.Equal(shot, cam.transform.position);

        Object.DestroyImmediate(shell);
        Frame(0.06f);
        // Within a further 0.06 s the switch was retried and, now that the shell is gone, the
        // camera moved.
        Assert.NotEqual(shot, cam.transform.position);
    }

    [Fact]
    public void BracketsCycleTargetsWithWrapAround()
    {
        Transform a = Target(Vector3.zero), b = Target(Vector3.one), c = Target(Vector3.up);
        DebugFreeCam cam = AddCamera(Vector3.zero, Quaternion.identity, a, b, c);
        List<Transform> seen = new List<Transform>();
        foreach (KeyCode key in new[] { KeyCode.None, KeyCode.LeftBracket, KeyCode.RightBracket, KeyCode.RightBracket })
        {
            Frame(0.1f, key);
            seen.Add(cam.followTarget);
        }
        // Following starts on the first target; [ wraps back from a to c, and ] steps forward from
        // there.
        Assert.Equal(new[] { a, c, a, b }, seen);

        DebugFreeCam alone = AddCamera(Vector3.zero, Quaternion.identity);
        Frame(0.1f, KeyCode.RightBracket);
        Assert.Null(alone.followTarget);
        AssertNoScriptException();
    }

    [Fact]
    public void StatsOverlayCyclesHiddenMinimalFullOnF1()
    {
        new GameObject("Stats").AddComponent<DebugStats>();
        List<string> labels = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            Frame(0.1f, KeyCode.F1);
            labels.Add(GUI.Calls.SingleOrDefault(c => c.kind == "Label")?.text);
            // A background box is drawn exactly when a label is.
            Assert.Equal(labels[i] == null ? 0 : 1, GUI.Calls.Count(c => c.kind == "Box"));
        }

        Assert.Equal("FPS: 100 (10.0 ms)\n", labels[0]);
        Assert.Contains("Frame Count: 2", labels[1]);
        Assert.Contains("Resolution: 1920x1080@60Hz", labels[1]);
        Assert.Contains("GPU: Null Device", labels[1]);
        Assert.Contains("=== Hotkeys ===", labels[1]);
        // The third press of F1 hides the overlay again, and the fourth press brings back the
        // minimal view.
        Assert.Null(labels[2]);
        Assert.StartsWith("FPS: ", labels[3]);
    }

    [Fact]
    public void StatsStyleFollowsFontSizeAndColour()
    {
        DebugStats stats = new GameObject("Stats").AddComponent<DebugStats>();
        Frame(0.1f, KeyCode.F1);
        float width = GUI.Calls.Single(c => c.kind == "Box").rect.width;

        stats.fontSize = 28;
        stats.textColor = Color.red;
        Frame(0.1f);
        GUICall label = GUI.Calls.Single(c => c.kind == "Label");
        Assert.Equal(28, label.style.fontSize);
        Assert.Equal(Color.red, label.style.normal.textColor);
        // The new font size and colour take effect on the next frame without toggling the overlay,
        // and the larger font widens the box.
        Assert.True(GUI.Calls.Single(c => c.kind == "Box").rect.width > width);
    }
}
