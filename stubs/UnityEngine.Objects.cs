// Stand-in for the Unity engine (not Unity's code): objects, components and the assets that src/
// uses. Messages go by name, as Unity sends them: Awake and OnEnable on activation, OnDisable on
// deactivation or destruction, then OnDestroy if it had awoken; Host plays the per-frame ones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEditor { }
namespace UnityEngine.Rendering { }

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        // A destroyed object equals null and tests false.
        public static bool operator ==(Object a, Object b) => (object)a == b || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        /// <summary>
        /// Reference equality only. Unity's Equals uses the same check as ==, so there a destroyed
        /// object equals null; here it does not.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) DestroyImmediate(c);
                GameObject.all.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b.isActiveAndEnabled) Host.Send(b, "OnDisable");
                    if (b.awoken) Host.Send(b, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// sortMode is ignored, and results follow GameObject creation order; Unity sorts by
        /// instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.all.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public int layer;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            all.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            if (activeSelf && c is Behaviour b) b.Activate();
            return c;
        }

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            foreach (Behaviour b in components.OfType<Behaviour>().ToArray())
            {
                if (value) b.Activate();
                else if (b.enabled) Host.Send(b, "OnDisable");
            }
        }

        /// <summary>Calls the named method, whatever its access, on every component of the object.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component c in components.ToArray()) Host.Invoke(c, methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, started;

        public bool isActiveAndEnabled => isEnabled && gameObject.activeSelf;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (!gameObject.activeSelf) return;
                if (value) Activate();
                else Host.Send(this, "OnDisable");
            }
        }

        // Awake once when the object is first active, then OnEnable whenever it becomes enabled.
        internal void Activate()
        {
            if (!awoken) awoken = Host.Send(this, "Awake");
            if (isEnabled) Host.Send(this, "OnEnable");
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object; Unity's CreateInstance also sends Awake and OnEnable to the
        /// new ScriptableObject, which this stub never does.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Camera : Behaviour { }

    public class Transform : Component
    {
        public Vector3 position = Vector3.zero;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, localScale);
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    }

    /// <summary>The one collider kind that Physics.Raycast tests.</summary>
    public class SphereCollider : Component
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };

        // Getters and setters copy, as Unity's do.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }

        /// <summary>All submeshes' triangles; setting them makes one submesh.</summary>
        public int[] triangles
        {
            get => subMeshes.SelectMany(t => t).ToArray();
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        /// <summary>Added submeshes start empty.</summary>
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (triangles.Any(i => i < 0 || i >= verts.Length))
            {
                Debug.LogError("Mesh.SetTriangles: some indices are out of the vertex range.");
                return;
            }
            subMeshes[submesh] = (int[])triangles.Clone();
        }

        /// <summary>
        /// Both bodies are empty and this stub keeps no bounds; Unity's RecalculateBounds
        /// recomputes Mesh.bounds from the vertices.
        /// </summary>
        public void MarkDynamic() { }
        public void RecalculateBounds() { }
    }

    public class Material : Object
    {
        public bool enableInstancing;
    }

    public class SkinnedMeshRenderer : Component { }
    public class AnimationClip : Object { }

    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public class SerializeField : Attribute { }
    public class HideInInspector : Attribute { }
    public class ExecuteAlways : Attribute { }
    public class ExecuteInEditMode : Attribute { }

    /// <summary>
    /// The type argument is ignored; Unity's AddComponent also adds the required component when the
    /// object lacks it.
    /// </summary>
    public class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}
