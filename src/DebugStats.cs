/*
 * On-screen stats overlay that F1 cycles through hidden, minimal (FPS only) and full views. Update
 * smooths the frame time, derives FPS and milliseconds, and in full mode rebuilds the memory and
 * screen text at most once per infoUpdateInterval. OnGUI builds the displayed text on each GUI
 * call from these values plus the system text made once in Start. The GUIStyle is rebuilt whenever
 * the font size or text color differs from the values last applied.
 */
using UnityEngine;
using System.Text;

public class DebugStats : MonoBehaviour {
    [Header("Display Settings")]
    public int fontSize = 14;
    public Color textColor = Color.white;
    public Color backgroundColor = new Color(0, 0, 0, 0.5f);
    public Vector2 padding = new Vector2(10, 10);
    public float infoUpdateInterval = 1.0f; // Update slowly changing info every second

    /// <summary>
    /// Smoothed unscaled frame time in seconds, separate from Unity's Time.deltaTime.
    /// </summary>
    private float deltaTime = 0.0f;
    /// <summary>
    /// Reused and cleared on every OnGUI call, so no new builder is made per GUI event.
    /// </summary>
    private StringBuilder sb = new StringBuilder(1024);
    private float nextInfoUpdate = 0;
    private float fps;
    private float msec;
    private GUIStyle style;

    private string staticInfo;
    private string dynamicInfo;

    private enum DisplayMode { Hidden, Minimal, Full }
    private DisplayMode mode = DisplayMode.Hidden;

    /// <summary>
    /// The values last applied to style. Update compares against them to catch changes made in the
    /// Inspector.
    /// </summary>
    private int lastFontSize;
    private Color lastTextColor;

    private void Start() {
        RefreshStyle();
        
        // One-time static info dump
        StringBuilder staticSb = new StringBuilder();
        staticSb.AppendLine("=== System ===");
        staticSb.AppendFormat("Device: {0}\n", SystemInfo.deviceName);
        staticSb.AppendFormat("OS: {0}\n", SystemInfo.operatingSystem);
        staticSb.AppendFormat("CPU: {0} ({1} cores)\n", SystemInfo.processorType, SystemInfo.processorCount);
        staticSb.AppendFormat("GPU: {0}\n", SystemInfo.graphicsDeviceName);
        staticSb.AppendFormat("VRAM: {0} MB\n", SystemInfo.graphicsMemorySize);
        staticSb.AppendLine();
        staticSb.AppendLine("=== Unity ===");
        staticSb.AppendFormat("Version: {0}\n", Application.unityVersion);
        staticSb.AppendFormat("Platform: {0}\n", Application.platform);
        staticSb.AppendFormat("Target Frame Rate: {0}\n", Application.targetFrameRate);
        
        staticInfo = staticSb.ToString();
        // Zero makes the first full-mode Update build the memory and screen text right away.
        nextInfoUpdate = 0;
    }

    private void Update() {
        if (Input.GetKeyDown(KeyCode.F1)) {
            // Steps 0 to 1 to 2 and back to 0, that is Hidden, Minimal, Full.
            mode = (DisplayMode)(((int)mode + 1) % 3);
        }

        if (fontSize != lastFontSize || textColor != lastTextColor) {
            RefreshStyle();
        }

        // While hidden, the FPS average is not updated and resumes from its old value when shown
        // again.
        if (mode == DisplayMode.Hidden) return;

        // FPS Calculation
        deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f;
        msec = deltaTime * 1000.0f;
        fps = 1.0f / deltaTime;

        if (Time.unscaledTime >= nextInfoUpdate && mode == DisplayMode.Full) {
            nextInfoUpdate = Time.unscaledTime + infoUpdateInterval;
            
            StringBuilder dynSb = new StringBuilder();
            dynSb.AppendLine("=== Memory ===");
            // Managed heap bytes divided by 1 MiB. Integer division drops the fraction.
            dynSb.AppendFormat("Allocated: {0} MB\n", System.GC.GetTotalMemory(false) / 1048576);
            dynSb.AppendFormat("System Mem: {0} MB\n", SystemInfo.systemMemorySize);
            dynSb.AppendLine();
            dynSb.AppendLine("=== Screen ===");
            // The refresh rate is stored as a ratio: 60000/1001 gives about 59.94, which the
            // format below shows as 60.
            float refreshRate = (float)Screen.currentResolution.refreshRateRatio.numerator / Screen.currentResolution.refreshRateRatio.denominator;
            dynSb.AppendFormat("Resolution: {0}x{1}@{2:0.}Hz\n", Screen.width, Screen.height, refreshRate);
            dynSb.AppendFormat("Aspect: {0:0.00}\n", (float)Screen.width / Screen.height);
            
            dynamicInfo = dynSb.ToString();
        }
    }

    private void OnGUI() {
        if (mode == DisplayMode.Hidden) return;

        sb.Clear();
        
        if (mode == DisplayMode.Minimal) {
            sb.AppendFormat("FPS: {0:0.} ({1:0.0} ms)\n", fps, msec);
        } else if (mode == DisplayMode.Full) {
            sb.AppendLine("=== Debug Stats ===");
            sb.AppendFormat("FPS: {0:0.} ({1:0.0} ms)\n", fps, msec);
            sb.AppendFormat("Frame Count: {0}\n", Time.frameCount);
            sb.AppendFormat("Delta Time: {0:0.000}s\n", Time.deltaTime);
            sb.AppendFormat("Unscaled Delta: {0:0.000}s\n", Time.unscaledDeltaTime);
            sb.AppendFormat("Realtime Since Startup: {0:0.0}s\n", Time.realtimeSinceStartup);
            sb.AppendLine();
            sb.Append(dynamicInfo);
            sb.AppendLine();
            sb.Append(staticInfo);
            sb.AppendLine();
            sb.AppendLine("=== Hotkeys ===");
            sb.AppendLine("F1 : Cycle Display Modes (Hidden / Minimal / Full)");
            sb.AppendLine("Right Mouse + WASD/QE : Debug FreeCam (if active)");
            sb.AppendLine("Shift : Fast Move");
            sb.AppendLine("Mouse Scroll : Adjust Cam Speed");
        }

        string info = sb.ToString();

        Vector2 size = style.CalcSize(new GUIContent(info));
        // The box size is the text size plus one padding on each axis, placed one padding from the
        // screen corner.
        Rect rect = new Rect(padding.x, padding.y, size.x + padding.x, size.y + padding.y);
        
        // Draw background
        Color originalColor = GUI.color;
        // GUI.color tints the box and is restored afterwards, so the label is drawn with the
        // style's own color.
        GUI.color = backgroundColor;
        GUI.Box(rect, GUIContent.none);
        GUI.color = originalColor;

        // Draw text
        GUI.Label(new Rect(padding.x * 1.5f, padding.y * 1.5f, Screen.width, Screen.height), info, style);
    }

    private void RefreshStyle() {
        // A fresh style picks up the current font size and color, and the last* fields record them
        // for the change check in Update.
        style = new GUIStyle();
        style.fontSize = fontSize;
        style.normal.textColor = textColor;
        lastFontSize = fontSize;
        lastTextColor = textColor;
    }
}
