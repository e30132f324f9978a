// Stand-in of the Unity engine (not Unity itself): the scene's objects, components and transforms,
// and the few assets (mesh, material, texture) that src/ makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine {
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object {
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) { return (object)o == null || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object o) { return o is Object other ? this == other : o == null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Only the destroyed flag is set here, and no OnDisable or OnDestroy message is sent;
        /// Unity does send them. A Transform falls to the last branch, so it is flagged destroyed
        /// but stays among its object's components, whereas Unity refuses to destroy a Transform on
        /// its own and logs an error.
        /// </summary>
        public static void DestroyImmediate(Object o) {
            if (!o) return;
            if (o is GameObject go) go.Destroy();
            else if (o is Component c && !(c is Transform)) { c.destroyed = true; c.gameObject.components.Remove(c); }
            else o.destroyed = true;
        }

        public static Object[] FindObjectsOfType(Type type) {
            if (type == typeof(GameObject)) return GameObject.scene.ToArray();
            return GameObject.scene.SelectMany(g => g.components).Where(type.IsInstanceOfType).ToArray();
        }
    }

    public class GameObject : Object {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public GameObject gameObject { get { return this; } }

        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new() {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            // Only Awake is sent here; Unity also sends OnEnable to a new enabled behaviour.
            if (c is MonoBehaviour b) Host.Added(b);
            return c;
        }

        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public Component GetComponent(string type) { return components.FirstOrDefault(c => c.GetType().Name == type); }
        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

        public T[] GetComponentsInChildren<T>() where T : Component {
            List<T> found = new List<T>(components.OfType<T>());
            foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            return found.ToArray();
        }

        public static GameObject Find(string name) { return scene.FirstOrDefault(g => g.name == name); }

        internal void Destroy() {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Destroy();
            transform.parent = null;
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            scene.Remove(this);
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public Component GetComponent(string type) { return gameObject.GetComponent(type); }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>() where T : Component { return gameObject.GetComponentsInChildren<T>(); }
    }

    public class Behaviour : Component {
        public bool enabled = true;
    }

    public class Coroutine { }

    public class MonoBehaviour : Behaviour {
        internal bool started;

        // Runs the enumerator through at once; what it yields (a WWW, another enumerator) is ready.
        public Coroutine StartCoroutine(IEnumerator routine) {
            while (routine.MoveNext()) {
                if (routine.Current is IEnumerator inner) StartCoroutine(inner);
            }
            return new Coroutine();
        }
    }

    // Keeps its pose relative to its parent, so a child follows its parent as in Unity (scale is 1).
    public class Transform : Component {
        Vector3 localPosition;
        Quaternion localRotation = Quaternion.identity;
        Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position {
            get { return parentT == null ? localPosition : parentT.position + parentT.rotation * localPosition; }
            set { localPosition = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * (value - parentT.position); }
        }

        public Quaternion rotation {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }

        public Transform parent {
            get { return parentT; }
            set {
                Vector3 p = position;
                Quaternion r = rotation;
                if (parentT != null) parentT.children.Remove(this);
                parentT = value;
                if (parentT != null) parentT.children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public int childCount { get { return children.Count; } }
        public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.TRS(position, rotation, Vector3.one); } }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * p; }

        public void RotateAround(Vector3 point, Vector3 axis, float degrees) {
            Quaternion q = Quaternion.AngleAxis(degrees, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Vector3 target) { rotation = Quaternion.LookRotation(target - position, Vector3.up); }
    }

    public class Camera : Behaviour {
        public float fieldOfView = 60;
        public float orthographicSize = 5;

        /// <summary>
        /// The first Camera found is returned, whatever its tag or enabled state; Unity returns the
        /// first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { return (Camera)FindObjectsOfType(typeof(Camera)).FirstOrDefault(); } }

        public Ray ScreenPointToRay(Vector3 p) {
            float h = Mathf.Sin(fieldOfView * Mathf.Deg2Rad / 2) / Mathf.Cos(fieldOfView * Mathf.Deg2Rad / 2);
            float sx = (p.x / Screen.width * 2 - 1) * h * Screen.width / Screen.height;
            float sy = (p.y / Screen.height * 2 - 1) * h;
            // The ray always starts at the camera's position, as if the camera were perspective;
            // Unity starts a perspective camera's ray on the near clip plane.
            return new Ray(transform.position, transform.rotation * new Vector3(sx, sy, 1));
        }
    }

    public class Mesh : Object {
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] triangles;
        public void Clear() { vertices = null; normals = null; uv = null; triangles = null; }
    }

    public class MeshFilter : Component {
        public Mesh mesh;
    }

    public class MeshCollider : Component {
        public Mesh sharedMesh;
    }

    public class Renderer : Component {
        public Material material;
        public bool enabled = true;
        /// <summary>
        /// This gives a zero-size box at the object's position; Unity's bounds enclose the rendered
        /// mesh in world space.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object {
        /// <summary>
        /// Any name gives a new shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object {
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public Material(string source) { shader = new Shader { name = source }; }
        public void SetColor(string property, Color c) { if (property == "_Color") color = c; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture {
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    // Finds the assets shipped as files in Resources/ beside the player, by name.
    public static class Resources {
        public static Object Load(string name, Type type) {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources");
            if (type != typeof(Texture2D) || !Directory.Exists(dir) || Directory.GetFiles(dir, name + ".*").Length == 0) return null;
            return new Texture2D(1, 1) { name = name };
        }
    }
}
