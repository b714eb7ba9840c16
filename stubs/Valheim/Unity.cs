/*
 * Stand-in for the parts of the Unity engine that the plug-ins use: objects that compare equal to
 * null once destroyed, game objects with components and children, behaviours whose coroutines
 * resume once a frame, and the value types. Time.Step advances one frame for the host and tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private int m_id = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        public int GetInstanceID() => m_id;

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => o != null;
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_id;

        /// <summary>
        /// Destruction happens at once here: children and components are torn down and the object
        /// compares equal to null in the same call. Unity defers it until after the current frame's
        /// update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList()) Destroy(child.gameObject);
                foreach (Component component in go.m_components.ToList()) DestroyComponent(component);
                GameObject.s_all.Remove(go);
                go.m_destroyed = true;
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                DestroyComponent(component);
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component.m_destroyed) return;
            if (component is MonoBehaviour behaviour)
            {
                behaviour.StopAllCoroutines();
                behaviour.Invoke("OnDestroy");
            }
            component.m_destroyed = true;
        }

        /// <summary>
        /// Each component is copied with MemberwiseClone, so reference fields such as lists stay
        /// shared with the original, and no Awake runs on the copy. Unity instead clones serialized
        /// data and runs Awake on the clone's active behaviours.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.m_active = original.m_active;
            copy.transform.CopyFrom(original.transform);
            copy.transform.parent = parent;
            foreach (Component component in original.m_components.Where(c => c is not Transform))
            {
                Component clone = (Component)component.MemberwiseClone();
                clone.m_id = ++s_nextId;
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
            }
            foreach (Transform child in original.transform.m_children.ToList()) Instantiate(child.gameObject, copy.transform);
            return copy;
        }

        /// <summary>
        /// The sort mode is ignored, and results follow game-object creation order. Only each
        /// object's own active flag is checked, whereas Unity skips objects that are inactive
        /// anywhere in their hierarchy.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.s_all.Where(go => go.activeSelf).SelectMany(go => go.m_components.OfType<T>()).ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        internal readonly List<Component> m_components = new();
        internal bool m_active = true;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Runs the new behaviour's Awake at once, as Unity does for an active object.</summary>
        public Component AddComponent(Type type)
        {
            // Awake runs even on an inactive object, and OnEnable never follows. In Unity, Awake
            // waits until the object is activated, and OnEnable runs after it.
            Component component = (Component)Activator.CreateInstance(type, true)!;
            component.m_gameObject = this;
            m_components.Add(component);
            (component as MonoBehaviour)?.Invoke("Awake");
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault()!;
    }

    public class Component : Object
    {
        internal GameObject m_gameObject = null!;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeSelf && !m_destroyed;
    }

    public class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> s_running = new();

        /// <summary>Runs the routine to its first yield now; Time.Step resumes it once a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            // Whatever the routine yields is ignored, and it resumes on the next Step. Unity would
            // instead wait on a WaitForSeconds or run a nested IEnumerator.
            if (routine.MoveNext()) s_running.Add(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => s_running.RemoveAll(c => ReferenceEquals(c.Owner, this));

        internal void Invoke(string method)
        {
            MethodInfo? info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { info?.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException!); }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new();
        private Transform? m_parent;

        public Vector3 position { get; set; }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public Transform? parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                value?.m_children.Add(this);
            }
        }

        /// <summary>
        /// Only direct children are searched, by exact name; Unity's Find also accepts
        /// slash-separated paths.
        /// </summary>
        public Transform? Find(string n) => m_children.FirstOrDefault(child => child.name == n && !child.m_destroyed);

        internal virtual void CopyFrom(Transform other) => position = other.position;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 100, 30);

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r) { anchoredPosition = r.anchoredPosition; rect = r.rect; }
        }
    }

    public static class Time
    {
        /// <summary>
        /// The frame time is fixed, while Unity's varies from frame to frame.
        /// </summary>
        public const float deltaTime = 0.1f;
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }

        /// <summary>Starts the next frame: the frame count and clock move on, then each coroutine resumes once.</summary>
        public static void Step()
        {
            frameCount++;
            unscaledTime += deltaTime;
            foreach (Coroutine coroutine in MonoBehaviour.s_running.ToList())
            {
                if (!MonoBehaviour.s_running.Contains(coroutine)) continue;
                // Only a destroyed owner stops its coroutines here; Unity also stops them when the
                // game object is deactivated.
                if (coroutine.Owner == null || !coroutine.Routine.MoveNext()) MonoBehaviour.s_running.Remove(coroutine);
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        /// <summary>
        /// Equality is exact per component, whereas Unity's Vector3 == treats nearly equal vectors
        /// as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object? o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct Quaternion
    {
        /// <summary>
        /// This gives all four components zero; Unity's identity is (0, 0, 0, 1).
        /// </summary>
        public static Quaternion identity => default;
    }

    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new() { scale = scale };
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color red => new(1, 0, 0);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture { get; } = new(4, 4);
    }

    public sealed class Sprite : Object
    {
        public Sprite(Texture2D texture, Rect textureRect) { this.texture = texture; this.textureRect = textureRect; }
        public Texture2D texture { get; }
        public Rect textureRect { get; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }
}
