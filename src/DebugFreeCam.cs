/*
 * Debug camera with three modes picked by F1 to F3: free flight by mouse and keys, a smoothed
 * chase of a target, and timed cuts to random viewpoints around a target. Update reads the mode
 * keys and the target-cycling keys first, then runs only the handler for the current mode. Yaw and
 * pitch are shared by free flight and the follow orbit, so looking around in one carries over to
 * the other. Switch mode relies on PrepareNextCinematicAngle to fill targetPosition,
 * targetRotation and nextSwitchTime, which HandleCinemaSwitch then eases toward and checks.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(Camera))]
public class DebugFreeCam : MonoBehaviour {
    [Header("General Settings")]
    public CameraMode mode = CameraMode.FreeCam;
    public enum CameraMode { FreeCam, CinemaFollow, CinemaSwitch }

    [Tooltip("List of all possible follow targets. Use [ and ] to cycle between them.")]
    public List<Transform> targetList = new List<Transform>();
    [Tooltip("Currently active target from the list.")]
    public Transform followTarget;

    [Header("Cinema Follow Settings")]
    public Vector3 followOffset = new Vector3(0, 3, -6);
    public float followSmoothTime = 0.3f;
    public float lookSmoothSpeed = 4f;

    [Header("Cinematic Targeting")]
    [Tooltip("Distance ahead of the target to look toward (based on target's forward vector).")]
    public float lookaheadDistance = 0f;

    [Header("Cinema Switch Settings")]
    public float switchRadius = 8f;
    public float switchHeightRange = 2f;
    public float minSwitchInterval = 2f;
    public float maxSwitchInterval = 5f;
    public float switchSmoothTime = 1.2f;
    /// <summary>
    /// ~0 sets every layer bit, so sight-line raycasts hit colliders on any layer until layers are
    /// taken out of the mask.
    /// </summary>
    public LayerMask obstacleMask = ~0;

    [Header("FreeCam Settings")]
    public float moveSpeed = 5f;
    public float fastMoveMultiplier = 4f;
    public float sensitivity = 2f;
    public float scrollSensitivity = 2f;
    public float minSpeed = 0.5f;
    public float maxPitch = 89f;

    /// <summary>
    /// Flight speed changed by the scroll wheel. Start resets it to moveSpeed, and it never drops
    /// below minSpeed.
    /// </summary>
    private float currentMoveSpeed;
    private bool freeLookActive = false;
    private float yaw;
    private float pitch;
    /// <summary>
    /// -1 means no target is chosen yet. Start sets it to 0 when the list has entries.
    /// </summary>
    private int currentTargetIndex = -1;

    /// <summary>
    /// Velocity state that SmoothDamp reads and updates each frame in follow mode.
    /// </summary>
    private Vector3 followVelocity;
    private Vector3 targetPosition;
    private Quaternion targetRotation;
    /// <summary>
    /// Time.time at which switch mode picks a new viewpoint. Space or a new target can bring it
    /// forward.
    /// </summary>
    private float nextSwitchTime;

    private void Start() {
        currentMoveSpeed = moveSpeed;
        Vector3 e = transform.eulerAngles;
        // eulerAngles come back in 0..360, so a camera pitched up (x = 350) starts at -10.
        yaw = e.y; pitch = e.x > 180f ? e.x - 360f : e.x;
        
        // The cursor starts free. Free mode locks it only while the right button is held.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        // Initialize with first element if available
        if (targetList.Count > 0) {
            currentTargetIndex = 0;
            followTarget = targetList[currentTargetIndex];
        }
    }

    private void Update() {
        // Mode and target keys are handled before the mode handler, so a change takes effect in
        // the same frame.
        HandleModeSwitchInput();
        HandleTargetCycling();

        switch (mode) {
            case CameraMode.FreeCam: HandleFreeCamInput(); break;
            case CameraMode.CinemaFollow: HandleCinemaFollow(); break;
            case CameraMode.CinemaSwitch: HandleCinemaSwitch(); break;
        }
    }

    private void HandleModeSwitchInput() {
        if (Input.GetKeyDown(KeyCode.F1)) {
            mode = CameraMode.FreeCam;
        }
        if (Input.GetKeyDown(KeyCode.F2)) {
            mode = CameraMode.CinemaFollow;
        }
        if (Input.GetKeyDown(KeyCode.F3)) {
            mode = CameraMode.CinemaSwitch;
            // Passing true snaps the camera to the first viewpoint found, instead of easing in
            // from its current pose.
            PrepareNextCinematicAngle(true);
        }
    }

    private void HandleTargetCycling() {
        if (targetList.Count == 0) return;

        if (Input.GetKeyDown(KeyCode.RightBracket)) {
            // Wraps forward: with 3 targets, index 2 goes to 0.
            currentTargetIndex = (currentTargetIndex + 1) % targetList.Count;
            followTarget = targetList[currentTargetIndex];
            OnTargetChanged();
        }
        else if (Input.GetKeyDown(KeyCode.LeftBracket)) {
            // Count is added before the modulo because C# % keeps the sign of the left operand.
            // Index 0 of 3 gives (0 - 1 + 3) % 3 = 2.
            currentTargetIndex = (currentTargetIndex - 1 + targetList.Count) % targetList.Count;
            followTarget = targetList[currentTargetIndex];
            OnTargetChanged();
        }
    }

    private void OnTargetChanged() {
        // Unity's object bool test is false for both null and destroyed transforms.
        if (!followTarget) return;
        if (mode == CameraMode.CinemaSwitch) {
            PrepareNextCinematicAngle(true);
        }
    }

    private void HandleFreeCamInput() {
        // Holding the right button locks and hides the cursor for mouse look. Releasing it
        // restores the cursor.
        if (Input.GetMouseButtonDown(1)) {
            freeLookActive = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        if (Input.GetMouseButtonUp(1)) {
            freeLookActive = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // Without the right button held, the free camera neither turns nor moves.
        if (!freeLookActive) return;

        float mouseX = Input.GetAxis("Mouse X") * sensitivity;
        float mouseY = Input.GetAxis("Mouse Y") * sensitivity;

        yaw += mouseX;
        // Subtracting makes mouse-up tilt the view up, because a positive Euler x pitches the
        // camera down.
        pitch -= mouseY;
        // Clamping to maxPitch (89 by default) stops the view from flipping over at straight up or
        // straight down.
        pitch = Mathf.Clamp(pitch, -maxPitch, maxPitch);
        transform.rotation = Quaternion.Euler(pitch, yaw, 0);

        float scrollDelta = Input.mouseScrollDelta.y;
        if (scrollDelta != 0f) {
            currentMoveSpeed += scrollDelta * scrollSensitivity;
            // Speed 1, a scroll of -1 and sensitivity 2 give -1, which is raised to the 0.5
            // minimum.
            currentMoveSpeed = Mathf.Max(minSpeed, currentMoveSpeed);
        }

        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += transform.forward;
        if (Input.GetKey(KeyCode.S)) move -= transform.forward;
        if (Input.GetKey(KeyCode.A)) move -= transform.right;
        if (Input.GetKey(KeyCode.D)) move += transform.right;
        // Q and E move along world up, not the camera's up, so vertical moves ignore pitch.
        if (Input.GetKey(KeyCode.Q)) move -= Vector3.up;
        if (Input.GetKey(KeyCode.E)) move += Vector3.up;

        if (move != Vector3.zero) {
            float speed = currentMoveSpeed * (Input.GetKey(KeyCode.LeftShift) ? fastMoveMultiplier : 1f);
            // Normalizing keeps diagonal moves as fast as straight ones. Speed 5 with Shift and
            // multiplier 4 gives 20 units per second.
            transform.position += move.normalized * speed * Time.deltaTime;
        }
    }

    private void HandleCinemaFollow() {
        if (!followTarget) return;

        // Cinematic Target Position (Target + Lookahead)
        Vector3 cinemaLookPoint = followTarget.position;
        if (lookaheadDistance > 0) {
            cinemaLookPoint += followTarget.forward * lookaheadDistance;
        }

        // Smooth Position Move
        Vector3 desiredCamPos = followTarget.TransformPoint(followOffset);
        // followOffset is in the target's local space (its scale included), so (0,3,-6) sits 3 up
        // and 6 behind the way the target faces.
        transform.position = Vector3.SmoothDamp(transform.position, desiredCamPos, ref followVelocity, followSmoothTime);

        // Smooth LookAt Rotation (Locked mode)
        Quaternion targetRot = Quaternion.LookRotation(cinemaLookPoint - transform.position, Vector3.up);
        // The rotation eases by a fraction that depends on frame rate. At 60 fps and
        // lookSmoothSpeed 4, each frame closes about 7% of the remaining angle.
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Time.deltaTime * lookSmoothSpeed);

        // Override angle if right click is held
        if (Input.GetMouseButton(1)) {
            float mouseX = Input.GetAxis("Mouse X") * sensitivity;
            float mouseY = Input.GetAxis("Mouse Y") * sensitivity;
            yaw += mouseX;
            pitch = Mathf.Clamp(pitch - mouseY, -maxPitch, maxPitch);
            Quaternion orbit = Quaternion.Euler(pitch, yaw, 0);
            followOffset = orbit * new Vector3(0, 3, -6);
        }
    }

    private void HandleCinemaSwitch() {
        if (!followTarget) return;

        // Space makes the timer due at once, which forces an immediate cut.
        if (Input.GetKeyDown(KeyCode.Space)) nextSwitchTime = Time.time;
        if (Time.time >= nextSwitchTime) PrepareNextCinematicAngle(false);

        // With switchSmoothTime 1.2, each frame covers deltaTime / 1.2 of the remaining gap, about
        // 1.4% at 60 fps.
        transform.position = Vector3.Lerp(transform.position, targetPosition, Time.deltaTime * (1f / switchSmoothTime));
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Time.deltaTime * (1f / switchSmoothTime));
    }

    private void PrepareNextCinematicAngle(bool instant) {
        if (!followTarget) return;
        bool found = false;
        Vector3 foundPos = transform.position;
        Quaternion foundRot = transform.rotation;

        // Tries up to 15 random points. A point is kept only if it lies above the target and has a
        // clear line to the look point.
        for (int i = 0; i < 15; i++) {
            Vector3 sphere = UnityEngine.Random.onUnitSphere;
            // Samples from the lower half are mirrored upward and halved in height, so candidates
            // lean toward positions above the target.
            if (sphere.y < 0f) sphere.y = Mathf.Abs(sphere.y) * 0.5f;
            Vector3 offset = sphere * switchRadius;
            offset.y += UnityEngine.Random.Range(0f, switchHeightRange);
            Vector3 potentialPos = followTarget.position + offset;
            // Rejects points less than half a unit above the target. For example, sphere.y 0.02
            // times radius 8 gives 0.16, plus a random 0.2, which is 0.36 and rejected.
            if (potentialPos.y < followTarget.position.y + 0.5f) continue;

            // Cinematic Target is the Transform + Lookahead distance in its forward vector
            Vector3 lookTarget = followTarget.position;
            if (lookaheadDistance > 0) {
                lookTarget += followTarget.forward * lookaheadDistance;
            }

            Vector3 dir = (lookTarget - potentialPos).normalized;
            float dist = Vector3.Distance(lookTarget, potentialPos);
            // A hit means something in obstacleMask blocks the view, so the loop tries another
            // point.
            if (!Physics.Raycast(potentialPos, dir, dist, obstacleMask)) {
                foundPos = potentialPos;
                foundRot = Quaternion.LookRotation(dir, Vector3.up);
                found = true;
                break;
            }
        }

        if (found) {
            targetPosition = foundPos;
            targetRotation = foundRot;
            if (instant) { transform.position = targetPosition; transform.rotation = targetRotation; }
            // With the defaults, the next cut falls a random 2 to 5 seconds later.
            nextSwitchTime = Time.time + UnityEngine.Random.Range(minSwitchInterval, maxSwitchInterval);
        } else {
            // When no clear point is found, the current view is kept and another search runs 0.1
            // seconds later.
            nextSwitchTime = Time.time + 0.1f;
        }
    }
}
