// Stand-in for UnityEngine's object model (CoreModule): Object, GameObject, Component, Behaviour,
// MonoBehaviour and Transform. Plain C#, run by EngineLoop; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        internal int instanceId = ++_nextId;
        internal bool destroyed;

        private string _name;
        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object exists) => exists is not null && !exists.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => instanceId;
        /// <summary>
        /// ToString returns the bare name here. Unity's Object.ToString also appends the type in
        /// parentheses.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object obj) => EngineLoop.Destroy(obj);
        /// <summary>
        /// DontDestroyOnLoad has an empty body in this stub. Unity instead moves the target into a
        /// scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsByType<T>() where T : Object => EngineLoop.FindObjects<T>();

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = source.CloneTree(map);
            foreach (var pair in map)
                if (pair.Value is Component c) EngineLoop.RemapFields(c, map);
            if (parent != null) clone.transform.SetParent(parent, true);
            clone.transform.SetPositionAndRotation(position, rotation);
            clone.Activate();
            return (T)map[original];
        }

        internal Object ShallowClone()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++_nextId;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isPrefab;
        private bool _active = true;

        public Transform transform { get; }
        public int layer { get; set; }
        public Scene scene { get; internal set; }
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            isPrefab = EngineLoop.BuildingPrefab;
            scene = SceneManager.BuildingScene;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (!isPrefab) EngineLoop.objects.Add(this);
        }

        private GameObject(GameObject source, Transform copy)
        {
            name = source.name;
            layer = source.layer;
            _active = source._active;
            scene = SceneManager.BuildingScene;
            transform = copy;
            copy.gameObject = this;
            components.Add(copy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (!isPrefab && activeInHierarchy) EngineLoop.Awaken(c);
            return c;
        }

        /// <summary>Activating runs Awake on components that never woke (built while inactive).</summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (isPrefab) return;
            foreach (var c in GetComponentsInChildren<Component>(true))
            {
                if (value && !c.awoken) { if (c.gameObject.activeInHierarchy) EngineLoop.Awaken(c); }
                else if (c is Behaviour b && b.enabled) EngineLoop.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            foreach (var c in node.gameObject.components) if (c is T t && !c.destroyed) result.Add(t);
            foreach (var child in node.children) Collect(child, includeInactive, result);
        }

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(this, (Transform)transform.ShallowClone());
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.children = new List<Transform>();
            copy.transform.parentRef = null;
            foreach (var c in components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)c.ShallowClone();
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in transform.children)
            {
                var childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.parentRef = null;
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal void Activate()
        {
            foreach (var t in GetComponentsInChildren<Transform>(true)) EngineLoop.objects.Add(t.gameObject);
            foreach (var c in GetComponentsInChildren<Component>(false)) { c.awoken = false; EngineLoop.Awaken(c); }
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject?.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// This walk checks every ancestor, whether or not it is active. Unity's
        /// GetComponentInParent&lt;T&gt;() without includeInactive only returns components on
        /// active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && !gameObject.isPrefab && gameObject.activeInHierarchy)
                    EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// StartCoroutine returns nothing here. Unity's returns a Coroutine handle that
        /// StopCoroutine can take.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Transform : Component
    {
        internal Transform parentRef;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentRef != null && !parentRef.destroyed ? parentRef : null;
            set => SetParent(value, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            parentRef?.children.Remove(this);
            parentRef = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>
        /// lossyScale here is the plain per-axis product of local scales and ignores rotation.
        /// Unity derives it from the full world matrix, so rotated parents with non-uniform scale
        /// give different values.
        /// </summary>
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        /// <summary>
        /// eulerAngles is read-only in this stub. In Unity it can also be set to rotate the
        /// transform.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(rotation) * (position - this.position);
            var s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }
}
