// Stand-in for the Unity engine: objects, the scene hierarchy, math, time, IMGUI text and box physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Cube = 3 }
    public enum TextAnchor { UpperCenter = 1, MiddleCenter = 4 }
    public enum PhysicsMaterialCombine { Average, Multiply, Minimum, Maximum }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112,
    }

    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every live object, in creation order, for FindObjectsOfTypeAll.</summary>
        internal static readonly List<Object> Live = new();

        public Object() { Live.Add(this); }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destroys at once here, the same as DestroyImmediate, whereas Unity's Destroy waits until
        /// the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null || obj.WasCollected) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            WasCollected = true;
            Live.Remove(this);
        }

        /// <summary>A copy of the object's hierarchy with its components; references inside the copy point at the copy.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CopyTree(source, map);
            foreach (Component c in map.Values.OfType<Component>())
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped))
                            f.SetValue(c, mapped);
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        internal Object CloneObject()
        {
            var c = (Object)MemberwiseClone();
            c.Pointer = NewPointer();
            Live.Add(c);
            return c;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal List<Component> Components = new();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            AddComponent<Transform>();
        }

        public Scene scene { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)Components[0];

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            // A RectTransform takes the place of the plain Transform, keeping the hierarchy.
            if (c is Transform t && Components.Count > 0)
            {
                Transform old = transform;
                t.TakeHierarchy(old);
                Components[0] = t;
                old.OnDestroyed();
            }
            else
                Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => InChildren(includeInactive).OfType<T>().ToArray();

        public Component[] GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive)
            => InChildren(includeInactive).Where(type.Managed.IsInstanceOfType).ToArray();

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        private IEnumerable<Component> InChildren(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in Components.ToList()) yield return c;
            foreach (Transform child in transform.Children.ToList())
                foreach (Component c in child.gameObject.InChildren(includeInactive)) yield return c;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<BoxCollider>();
            go.AddComponent<MeshRenderer>();
            return go;
        }

        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            // The copy keeps the source's name; Unity's Instantiate appends "(Clone)" to the name
            // of the copied root.
            var go = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = go;
            go.transform.OnDestroyed();
            go.Components = new List<Component>();
            foreach (Component c in source.Components)
            {
                var copy = (Component)c.CloneObject();
                copy.gameObject = go;
                go.Components.Add(copy);
                map[c] = copy;
            }
            go.transform.Parent = null;
            go.transform.Children = new List<Transform>();
            foreach (Transform child in source.transform.Children)
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.OnDestroyed();
            transform.SetParent(null);
            foreach (Component c in Components.ToList()) c.OnDestroyed();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();

        internal override void OnDestroyed()
        {
            gameObject.Components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform Parent;
        internal List<Transform> Children = new();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Transform parent => Parent;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// worldPositionStays is ignored: positions are stored as world values and nothing is
        /// recomputed, so moving a parent later leaves its children where they were, unlike Unity's
        /// local-space hierarchy.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Parent?.Children.Remove(this);
            Parent = newParent;
            newParent?.Children.Add(this);
        }

        public int GetSiblingIndex() => Parent?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (Parent == null) return;
            Parent.Children.Remove(this);
            Parent.Children.Insert(Math.Clamp(index, 0, Parent.Children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>A descendant by its path of names, e.g. "Label Variant/LabelText".</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.Children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.Parent)
                if (t == other) return true;
            return false;
        }

        internal void TakeHierarchy(Transform old)
        {
            position = old.position; rotation = old.rotation; localScale = old.localScale;
            Children = old.Children;
            foreach (Transform child in Children) child.Parent = this;
            Parent = old.Parent;
            if (Parent != null) Parent.Children[Parent.Children.IndexOf(old)] = this;
            old.Children = new List<Transform>();
            old.Parent = null;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        /// <summary>
        /// Built from pivot and sizeDelta only; Unity also takes the anchors and the parent's rect
        /// into account.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public class Rigidbody : Component
    {
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public PhysicsMaterial sharedMaterial { get; set; }
    }

    /// <summary>A unit cube scaled, turned and placed by its transform.</summary>
    public class BoxCollider : Collider { }

    public sealed class Collision
    {
        public Rigidbody rigidbody { get; set; }
        public GameObject gameObject { get; set; }
    }

    public sealed class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        /// <summary>The engine's built-in shaders.</summary>
        private static readonly string[] BuiltIn = { "Standard", "Sprites/Default", "UI/Default" };

        /// <summary>
        /// A new Shader object is made on each call, while Unity returns its one loaded shader
        /// asset for a name.
        /// </summary>
        public static Shader Find(string name) => BuiltIn.Contains(name) ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; }
    }

    public sealed class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera of the loaded scene.</summary>
        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);

        /// <summary>A ray from the camera through a viewport point; the centre looks straight ahead.</summary>
        public Ray ViewportPointToRay(Vector3 point) => new Ray(transform.position, transform.rotation * Vector3.forward);
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type type)
            => Object.Live.Where(type.Managed.IsInstanceOfType).ToArray();
    }

    public static class Time
    {
        /// <summary>
        /// These are writable and moved on by the host program; in Unity they are read-only and
        /// advanced by the engine.
        /// </summary>
        public static int frameCount { get; set; }
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed default that the host may change, not the real window size Unity reports.
        /// </summary>
        public static int height { get; set; } = 1080;
    }

    public static class Random
    {
        private static readonly System.Random Rng = new();
        /// <summary>
        /// NextDouble is below 1, so max itself is never returned; Unity's float Range includes
        /// max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
    }

    public struct LayerMask
    {
        /// <summary>The layer names set in the game's project; unnamed layers have none.</summary>
        public static readonly Dictionary<int, string> Names = new() { [0] = "Default", [1] = "TransparentFX", [2] = "Ignore Raycast", [4] = "Water", [5] = "UI" };

        public int value;
        public static string LayerToName(int layer) => Names.TryGetValue(layer, out string n) ? n : "";
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>Pairs of layers that don't collide.</summary>
        public static readonly HashSet<(int, int)> Ignored = new();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            var pair = (Math.Min(layer1, layer2), Math.Max(layer1, layer2));
            if (ignore) Ignored.Add(pair); else Ignored.Remove(pair);
        }

        /// <summary>Every active, enabled box collider on the mask that the ray crosses within reach.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (BoxCollider box in Object.Live.OfType<BoxCollider>())
            {
                if (!box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Transform t = box.transform;
                // Into the box's own frame, where it spans -0.5..0.5 on every axis.
                Quaternion inv = Quaternion.Inverse(t.rotation);
                Vector3 o = inv * (ray.origin - t.position), d = inv * ray.direction;
                // Starting at zero counts a box that holds the ray's origin as hit at distance 0;
                // Unity's raycasts skip colliders the ray starts inside.
                float near = 0f, far = maxDistance;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    float half = t.localScale[i] * 0.5f;
                    if (Math.Abs(d[i]) < 1e-6f) { if (Math.Abs(o[i]) > half) near = far + 1; continue; }
                    float a = (-half - o[i]) / d[i], b = (half - o[i]) / d[i];
                    near = Math.Max(near, Math.Min(a, b));
                    far = Math.Min(far, Math.Max(a, b));
                }
                if (near <= far)
                    hits.Add(new RaycastHit { collider = box, distance = near, point = ray.origin + ray.direction * near });
            }
            return hits.ToArray();
        }
    }

    public sealed class GUIStyle
    {
        public bool richText { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public static class GUI
    {
        /// <summary>The texts labelled during this frame's OnGUI.</summary>
        public static readonly List<string> Drawn = new();

        public static GUISkin skin { get; } = new();
        public static Matrix4x4 matrix { get; set; }
        /// <summary>
        /// Draws nothing and keeps no record, unlike Unity, which draws the box.
        /// </summary>
        public static void Box(Rect position, string text) { }
        /// <summary>
        /// Only records the text in Drawn for the host to read; nothing is drawn and the position
        /// is ignored.
        /// </summary>
        public static void Label(Rect position, string text) => Drawn.Add(text);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
        /// <summary>
        /// Validity rests on the name being set here; Unity checks the scene's handle.
        /// </summary>
        public bool IsValid() => !string.IsNullOrEmpty(name);
    }

    public static class SceneManager
    {
        private static Scene _active;
        public static Scene GetActiveScene() => _active;
        /// <summary>
        /// Takes a name and makes a new Scene from it; Unity's SetActiveScene takes a loaded Scene
        /// and returns whether it succeeded.
        /// </summary>
        public static void SetActiveScene(string name) => _active = new Scene { name = name };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum RenderQueue { Transparent = 3000 }
}
