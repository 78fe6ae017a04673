// Stand-in for Unity's UnityEngine.Object/GameObject/Component/Transform tree and MonoBehaviour messages (not the engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string ownName = "";
        internal bool destroyed;

        public virtual string name { get => ownName; set => ownName = value ?? ""; }

        /// <summary>Unity's "alive" test: false for null and for destroyed objects.</summary>
        public static implicit operator bool(Object? o) => o is not null && !o.destroyed;

        public static bool operator ==(Object? a, Object? b)
        {
            bool aliveA = a, aliveB = b;
            if (!aliveA || !aliveB) return !aliveA && !aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Destroys at once (Unity waits for the end of the frame).</summary>
        public static void Destroy(Object? target)
        {
            if (!target) return;
            target!.OnDestroying();
        }

        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object? target) { }

        internal virtual void OnDestroying() => destroyed = true;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        public static T Instantiate<T>(T original, Transform? parent) where T : Object
        {
            GameObject source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = source.CloneTree(map);
            if (parent != null) clone.transform.SetParent(parent, false);
            clone.name = source.name + "(Clone)";
            clone.Remap(map);
            clone.Wake();
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        bool active = true;

        public Transform transform { get; private set; }
        public int layer { get; set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            All.Add(this);
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Turning an object off sends no OnDisable here, and turning it back on goes through
            // Wake, which skips components that have already woken, so they get no second
            // OnEnable; Unity sends both.
            if (active == value) return;
            active = value;
            if (value) Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            Attach(component);
            if (activeInHierarchy) Messages.Awake(component);
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void Detach(Component component) => components.Remove(component);

        public T? GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();

        public T? GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T? GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        public T? GetComponentInParent<T>() where T : class => GetComponentInParent<T>(false);

        public T? GetComponentInParent<T>(bool includeInactive) where T : class
        {
            for (Transform? t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        internal override void OnDestroying()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.OnDestroying();
            foreach (Component c in components.ToArray()) if (c is not Transform) c.OnDestroying();
            destroyed = true;
            transform.destroyed = true;
            if (transform.parent != null) transform.parent.children.Remove(transform);
            All.Remove(this);
        }

        /// <summary>Calls Awake/OnEnable on components of an active tree that have not woken yet.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) Messages.Awake(c);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                layer = layer,
                active = active,
            };
            map[this] = copy;
            transform.CopyTo(copy.transform);
            map[transform] = copy.transform;
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                Component twin = c.Clone();
                twin.woken = false;
                twin.started = false;
                copy.Attach(twin);
                map[c] = twin;
            }
            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        /// <summary>Points the clones' fields at the cloned objects instead of the originals.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                // Only fields typed as a UnityEngine Object are pointed at the clones; references
                // held in arrays or lists still point at the originals, whereas Unity remaps them
                // too.
                for (Type? type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(c) is Object old && map.TryGetValue(old, out Object? twin))
                            field.SetValue(c, twin);
            }
            foreach (Transform child in transform.children) child.gameObject.Remap(map);
        }
    }

    public class Component : Object
    {
        internal bool woken;
        internal bool started;

        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T? GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T? GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

        /// <summary>
        /// MemberwiseClone copies every field, private and non-serialized ones included, and shares
        /// arrays and lists with the original; Unity's Instantiate copies only serialized data and
        /// gives the clone its own collections.
        /// </summary>
        internal Component Clone() => (Component)MemberwiseClone();

        internal override void OnDestroying()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, where Unity refuses and
            // logs an error.
            if (this is Transform) { gameObject.OnDestroying(); return; }
            // Only OnDestroy is sent; Unity first sends OnDisable to an enabled behaviour on an
            // active object.
            if (woken) Messages.Call(this, "OnDestroy");
            destroyed = true;
            gameObject.Detach(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                // Sent whenever the behaviour has woken, even if its object is now inactive; Unity
                // sends these only while the object is active.
                if (woken) Messages.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Stand-in frame: Start (once), one FixedUpdate, Update, then LateUpdate on every active, enabled MonoBehaviour; then pressed keys are released.</summary>
        public static void RunFrame()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour b && b && b.woken && b.isActiveAndEnabled)
                    {
                        if (!b.started) { b.started = true; Messages.Call(b, "Start"); }
                        if (b) Messages.Call(b, "FixedUpdate");
                        if (b) Messages.Call(b, "Update");
                    }
            foreach (GameObject go in GameObject.All.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour b && b && b.started && b.isActiveAndEnabled) Messages.Call(b, "LateUpdate");
            Input.EndFrame();
        }
    }

    /// <summary>Unity's messages (Awake, OnEnable, Start, Update, OnDestroy) found by name, as the engine does.</summary>
    static class Messages
    {
        internal static void Awake(Component c)
        {
            if (c.woken || c is not MonoBehaviour) return;
            c.woken = true;
            Call(c, "Awake");
            if (c && ((Behaviour)c).enabled) Call(c, "OnEnable");
        }

        static readonly Dictionary<(Type, string), MethodInfo?> found = new();

        /// <summary>Runs the message if the component's class declares it; an exception is logged, as Unity does.</summary>
        internal static void Call(Component c, string message)
        {
            if (!found.TryGetValue((c.GetType(), message), out MethodInfo? method))
                found[(c.GetType(), message)] = method = Find(c.GetType(), message);
            if (method == null) return;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static MethodInfo? Find(Type type, string message)
        {
            for (Type? at = type; at != null && at != typeof(MonoBehaviour); at = at.BaseType)
            {
                MethodInfo? method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform? parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform? parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * Vector3.Scale(parentTransform.lossyScale, localPosition);
            set => localPosition = parentTransform == null ? value : Descale(Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position), parentTransform.lossyScale);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        static Vector3 Descale(Vector3 v, Vector3 s) => new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public void SetParent(Transform? value, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            if (!wasActive) gameObject.Wake();
        }

        public bool IsChildOf(Transform? other)
        {
            for (Transform? t = this; t != null; t = t.parentTransform) if (ReferenceEquals(t, other)) return true;
            return false;
        }

        internal virtual void CopyTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }

        /// <summary>The size is sizeDelta (anchors stretched over a parent add nothing here).</summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            var r = (RectTransform)other;
            r.anchorMin = anchorMin;
            r.anchorMax = anchorMax;
            r.pivot = pivot;
            r.anchoredPosition = anchoredPosition;
            r.sizeDelta = sizeDelta;
        }
    }
}
