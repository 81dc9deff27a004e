// Stand-in for Unity (UnityEngine, UnityEngine.UI): a plain scene of GameObjects and components, one
// canvas space for the UI with no scaling or rotation, and a frame call that plays the engine's loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        // The transform is a RectTransform when one is asked for.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(type => type != typeof(RectTransform)))
                Attach((Component)Activator.CreateInstance(type));
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag. Unity also calls OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        // Subclasses match too, as in Unity.
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        internal IEnumerable<T> Components<T>() where T : class => components.OfType<T>();

        // A behaviour's Awake runs as soon as it is added, as Unity does.
        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.Awake(behaviour);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        // This object first, then each parent up to the root.
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        // This object and every descendant, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            transform.Collect(found, includeInactive);
            return found.ToArray();
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        // The host's frame: advances the unscaled time by the seconds given, then runs Update and
        // then LateUpdate on every active behaviour, by name.
        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (string method in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => behaviour.gameObject.activeInHierarchy).ToList())
                    Run(behaviour, method);
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            Run(behaviour, "Awake");
        }

        private static void Run(MonoBehaviour behaviour, string method) =>
            behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, null);
    }

    // A plain transform keeps its world position as set; its children don't move with it.
    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Vector3 place;

        public Transform parent { get; private set; }

        public virtual Vector3 position
        {
            get => place;
            set => place = value;
        }

        /// <summary>
        /// worldPositionStays is ignored. A plain transform keeps its position either way, and a
        /// RectTransform's position is always derived from its parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        // Direct children only.
        public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);

        /// <summary>
        /// Only subtracts the position. Unity also undoes the transform's rotation and scale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        internal void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.Components<T>());
            foreach (Transform child in children) child.Collect(found, includeInactive);
        }
    }

    // Laid out in its parent's rect as Unity does; a root one sits at its position with sizeDelta as size.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        // Relative to the pivot.
        public Rect rect
        {
            get
            {
                Rect area = parent is RectTransform outer ? outer.rect : new Rect(0f, 0f, 0f, 0f);
                float width = area.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = area.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        // The pivot's world position.
        public override Vector3 position
        {
            get
            {
                if (!(parent is RectTransform outer)) return base.position;
                Rect area = outer.rect;
                Vector3 origin = outer.position;
                float x = area.xMin + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x;
                float y = area.yMin + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y;
                return new Vector3(origin.x + x, origin.y + y, origin.z);
            }
            set => base.position = value;
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect local = rect;
            Vector3 at = position;
            corners[0] = new Vector3(at.x + local.xMin, at.y + local.yMin, at.z);
            corners[1] = new Vector3(at.x + local.xMin, at.y + local.yMax, at.z);
            corners[2] = new Vector3(at.x + local.xMax, at.y + local.yMax, at.z);
            corners[3] = new Vector3(at.x + local.xMax, at.y + local.yMin, at.z);
        }
    }

    public class Canvas : Component
    {
        // The topmost canvas above this one, or this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform at = transform.parent; at != null; at = at.parent)
                    root = at.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public class Sprite : Object
    {
    }

    public class Material : Object
    {
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector2(Vector3 point) => new Vector2(point.x, point.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        private static readonly Material DefaultMaterial = new Material { name = "Default UI Material" };
        private Material assigned;

        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
        public Material defaultMaterial => DefaultMaterial;

        // The default material until another is set.
        public Material material
        {
            get => assigned ?? defaultMaterial;
            set => assigned = value;
        }
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple
        }

        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
    }
}
