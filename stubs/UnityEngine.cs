// Stand-in for the Unity engine (UnityEngine): only the members that the plug-in and the example
// host call. Every GameObject's transform is a RectTransform with plain 2-D geometry: a local
// position and a size, pivot at the centre, world position the sum of the local positions.
// Frame.Run is the stand-in's own call that runs one frame.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _lastId;
        private readonly int _id = ++_lastId;
        private bool _destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destroys at once, sending OnDestroy and detaching the object before the call returns.
        /// Unity instead delays destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
                obj.Release();
        }

        internal virtual void Release()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => this == other as Object;

        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<RectTransform>();
        }

        public Transform transform { get; }

        public bool activeInHierarchy =>
            _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Scene scene => new Scene(this);

        /// <summary>
        /// Only sets the flag; unlike Unity, it sends no OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Sends only Awake, even on an inactive object. Unity also sends OnEnable to an active one
        /// and holds Awake back while the object is inactive.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        internal override void Release()
        {
            foreach (Transform child in transform)
                Destroy(child.gameObject);
            foreach (Component component in Components.ToList())
                Destroy(component);
            transform.parent = null;
            base.Release();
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

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>Depth first, in hierarchy order, the component's own object first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            gameObject.activeInHierarchy || includeInactive
                ? gameObject.Components.OfType<T>()
                    .Concat(transform.Cast<Transform>()
                        .SelectMany(child => child.GetComponentsInChildren<T>(includeInactive)))
                    .ToArray()
                : new T[0];

        internal override void Release()
        {
            gameObject.Components.Remove(this);
            base.Release();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field in this stub, so switching it sends no OnEnable or OnDisable, unlike
        /// Unity's property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls the message method of that name, as Unity does, if the class has one.</summary>
        internal void Send(string message) =>
            GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);

        internal override void Release()
        {
            Send("OnDestroy");
            base.Release();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;

        public Transform parent
        {
            get => _parent;
            // Keeps localPosition, so the world position moves with the new parent. Unity's parent
            // setter keeps the world position instead.
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }

        public Vector3 position =>
            parent == null ? localPosition : parent.position + localPosition;

        /// <summary>Each part of a '/' path names a direct child of the one before.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current._children.FirstOrDefault(child => child.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 origin = position;
            return new Vector3(point.x - origin.x, point.y - origin.y, point.z - origin.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 sizeDelta;
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        /// <summary>
        /// A separate field in this stub, not tied to localPosition or the anchors as in Unity;
        /// position, rect and GetWorldCorners ignore it, as they ignore anchorMin, anchorMax and
        /// pivot.
        /// </summary>
        public Vector2 anchoredPosition;

        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 centre = position;
            Rect local = rect;
            corners[0] = new Vector3(centre.x + local.xMin, centre.y + local.y, centre.z);
            corners[1] = new Vector3(centre.x + local.xMin, centre.y + local.yMax, centre.z);
            corners[2] = new Vector3(centre.x + local.xMax, centre.y + local.yMax, centre.z);
            corners[3] = new Vector3(centre.x + local.xMax, centre.y + local.y, centre.z);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
                sizeDelta.x = size;
            else
                sizeDelta.y = size;
        }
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

        public float xMin => x;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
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

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        internal static void Advance(float seconds) => unscaledTime += seconds;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>The stand-in's own call that runs one frame of the engine.</summary>
    public static class Frame
    {
        public static void Run(float seconds)
        {
            Time.Advance(seconds);
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                {
                    if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                        behaviour.Send(message);
                }
            }
            // The canvas rebuilds the labels whose text changed before it renders.
            foreach (TextMeshProUGUI label in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
            {
                if (label.enabled && label.gameObject.activeInHierarchy && label.NeedsRebuild)
                    label.OnPreRenderCanvas();
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly GameObject _owner;

        internal Scene(GameObject owner) => _owner = owner;

        /// <summary>A live object is in the loaded scene.</summary>
        public bool IsValid() => _owner != null;
    }
}
