// Stand-in for the Unity engine (not Unity's code): the frame loop that the host plays, and Time,
// Input, Screen, SystemInfo, Debug, Physics and a renderer, GUI and Gizmos that only record what
// they are asked to draw.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.AddressableAssets;

namespace UnityEngine
{
    /// <summary>
    /// The host's part, as the Play button would do it: PlayFrame plays one frame; Reset empties
    /// the scene and the stand-in's state.
    /// </summary>
    public static class Host
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Advances Time, clears the last frame's draws, completes pending loads, then runs Start,
        /// Update and LateUpdate on every enabled behaviour of active objects, then OnRenderObject,
        /// then OnGUI.
        /// </summary>
        public static void PlayFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            ClearRecords();
            Addressables.CompletePending();
            foreach (Behaviour b in Live())
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                Send(b, "Start");
            }
            foreach (string message in new[] { "Update", "LateUpdate", "OnRenderObject", "OnGUI" })
                foreach (Behaviour b in Live())
                    if (b.isActiveAndEnabled && b.started) Send(b, message);
            Input.EndFrame();
        }

        public static void Reset()
        {
            foreach (GameObject go in GameObject.all.ToArray()) Object.DestroyImmediate(go);
            Application.isPlaying = true;
            Time.Reset();
            Input.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            ClearRecords();
            Addressables.Reset();
            Random.InitState(0);
        }

        static void ClearRecords()
        {
            Graphics.draws.Clear();
            GUI.calls.Clear();
            Gizmos.calls.Clear();
        }

        static Behaviour[] Live() => Object.FindObjectsByType<Behaviour>(FindObjectsSortMode.None);

        /// <summary>
        /// Sends the message, and tells whether it went: outside play mode only scripts marked to run
        /// in edit mode get messages.
        /// </summary>
        internal static bool Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!Application.isPlaying && !type.IsDefined(typeof(ExecuteAlways), true) && !type.IsDefined(typeof(ExecuteInEditMode), true)) return false;
            Invoke(c, message);
            return true;
        }

        internal static void Invoke(Component c, string message)
        {
            Type type = c.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = m;
            }
            try
            {
                m?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, a script's exception is logged and the frame goes on.
                Debug.LogException(e.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Reset()
        {
            deltaTime = time = unscaledDeltaTime = unscaledTime = realtimeSinceStartup = 0f;
            frameCount = 0;
        }

        internal static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }

    public enum KeyCode { None, Space, A, D, E, Q, S, W, LeftShift, LeftBracket, RightBracket, F1, F2, F3 }

    /// <summary>Reads the state that the host sets before a frame; Down and Up flags last that frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly bool[] mouseHeld = new bool[3], mouseDown = new bool[3], mouseUp = new bool[3];
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => mouseHeld[button];
        public static bool GetMouseButtonDown(int button) => mouseDown[button];
        public static bool GetMouseButtonUp(int button) => mouseUp[button];
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key)) down.Add(key);
            if (!pressed && held.Remove(key)) up.Add(key);
        }

        public static void SetMouseButton(int button, bool pressed)
        {
            if (pressed && !mouseHeld[button]) mouseDown[button] = true;
            if (!pressed && mouseHeld[button]) mouseUp[button] = true;
            mouseHeld[button] = pressed;
        }

        /// <summary>Mouse movement for the next frame, e.g. "Mouse X".</summary>
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            Array.Clear(mouseDown);
            Array.Clear(mouseUp);
            axes.Clear();
            mouseScrollDelta = new Vector2(0, 0);
        }

        internal static void Reset()
        {
            EndFrame();
            held.Clear();
            Array.Clear(mouseHeld);
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer, OSXPlayer }

    public static class Application
    {
        public static bool isPlaying { get; set; } = true;
        public static string unityVersion => "stand-in";
        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
    }

    public struct Resolution
    {
        public RefreshRate refreshRateRatio;
    }

    /// <summary>The stand-in's screen, as the host sets it.</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Resolution currentResolution { get; set; } = new Resolution { refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    /// <summary>This machine, with no graphics device.</summary>
    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576);
    }

    /// <summary>Writes to the console.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public class DrawCall
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Material material;
        public Matrix4x4[] matrices;
        public int layer;
        public bool instanced;
    }

    /// <summary>The renderer: it keeps the frame's draw calls and refuses what Unity refuses.</summary>
    public static class Graphics
    {
        internal static readonly List<DrawCall> draws = new List<DrawCall>();
        public static IReadOnlyList<DrawCall> Draws => draws;

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            draws.Add(new DrawCall { mesh = mesh, subMeshIndex = submeshIndex, material = material, matrices = new[] { matrix }, layer = layer });
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (matrices.Length > 1023) throw new ArgumentOutOfRangeException(nameof(matrices), "At most 1023 matrices can be drawn in one call.");
            if (material == null || !material.enableInstancing) throw new InvalidOperationException("The material must enable instancing for DrawMeshInstanced.");
            draws.Add(new DrawCall { mesh = mesh, subMeshIndex = submeshIndex, material = material, matrices = (Matrix4x4[])matrices.Clone(), instanced = true });
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        /// <summary>Plain measure: 0.6 of the font size a character, 1.2 of it a line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = content.text.Split('\n');
            int size = fontSize > 0 ? fontSize : 13;
            return new Vector2(lines.Max(l => l.Length) * size * 0.6f, lines.Length * size * 1.2f);
        }
    }

    public class GUICall
    {
        public string kind, text;
        public Rect rect;
        public Color color;
        public GUIStyle style;
    }

    /// <summary>Records the frame's Box and Label calls.</summary>
    public static class GUI
    {
        internal static readonly List<GUICall> calls = new List<GUICall>();
        public static IReadOnlyList<GUICall> Calls => calls;
        public static Color color { get; set; } = Color.white;

        public static void Box(Rect position, GUIContent content) =>
            calls.Add(new GUICall { kind = "Box", rect = position, text = content.text, color = color });

        public static void Label(Rect position, string text, GUIStyle style) =>
            calls.Add(new GUICall { kind = "Label", rect = position, text = text, color = color, style = style });
    }

    /// <summary>Records the wire spheres it is asked to draw, with the colour of the time.</summary>
    public static class Gizmos
    {
        internal static readonly List<(Vector3 center, float radius, Color color)> calls = new List<(Vector3, float, Color)>();
        public static IReadOnlyList<(Vector3 center, float radius, Color color)> Calls => calls;
        public static Color color { get; set; } = Color.white;
        public static void DrawWireSphere(Vector3 center, float radius) => calls.Add((center, radius, color));
    }

    public static class Physics
    {
        /// <summary>
        /// Tests the ray against the sphere colliders of active objects on the layers in the mask;
        /// a collider that holds the origin is not hit, as in Unity.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            Vector3 d = direction.normalized;
            foreach (SphereCollider s in Object.FindObjectsByType<SphereCollider>(FindObjectsSortMode.None))
            {
                if ((layerMask & (1 << s.gameObject.layer)) == 0) continue;
                Vector3 scale = s.transform.localScale;
                float r = s.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                Vector3 m = origin - s.transform.TransformPoint(s.center);
                float b = Vector3.Dot(m, d), c = m.sqrMagnitude - r * r, disc = b * b - c;
                if (c <= 0f || b > 0f || disc < 0f) continue;
                if (-b - MathF.Sqrt(disc) <= maxDistance) return true;
            }
            return false;
        }
    }
}
