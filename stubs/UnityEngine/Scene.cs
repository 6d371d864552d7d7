// Stand-in for the Unity engine: the scene graph (GameObject, Component, Behaviour, MonoBehaviour) and its life cycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class GameObject : Object
    {
        // Every live GameObject, in creation order; the frame loop walks it.
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        internal bool activeSelfRaw = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            AttachRaw(transform);
            All.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public bool activeSelf => activeSelfRaw;
        public bool activeInHierarchy => activeSelfRaw && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfRaw == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfRaw = value;
            bool now = activeInHierarchy;
            if (!was && now) ActivateTree();
            else if (was && !now) DeactivateTree();
        }

        internal void AttachRaw(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            AttachRaw(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (activeInHierarchy) c.Deactivate();
            c.SendDestroy();
            c.destroyed = true;
            components.Remove(c);
        }

        // Awake/OnEnable for everything in this subtree that is active in the hierarchy, parents first.
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) if (Alive(c)) c.Activate();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.ActivateTree();
        }

        internal void DeactivateTree()
        {
            foreach (Transform child in transform.children.ToArray()) if (child.gameObject.activeSelfRaw) child.gameObject.DeactivateTree();
            foreach (Component c in components.ToArray()) c.Deactivate();
            EngineLoop.StopCoroutinesOf(this);
        }

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            bool active = activeInHierarchy;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (Component c in components.ToArray())
            {
                if (active) c.Deactivate();
                c.SendDestroy();
            }
            EngineLoop.StopCoroutinesOf(this);
            transform.SetParentRaw(null);
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c) && Alive(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.Where(c => c is T && Alive(c)).Cast<T>().ToArray();

        private IEnumerable<Component> InChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in components.ToArray()) if (type.IsInstanceOfType(c) && Alive(c)) yield return c;
            foreach (Transform child in transform.children.ToArray())
                foreach (Component c in child.gameObject.InChildren(type, includeInactive)) yield return c;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)InChildren(typeof(T), includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => InChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => InChildren(type, includeInactive).ToArray();

        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    Component c = t.gameObject.GetComponent(type);
                    if (c != null) return c;
                }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh made here is empty, with no vertices or triangles, unlike the shaped
            // primitive meshes Unity creates.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad fall to this case and get a BoxCollider here, whereas Unity gives
                // them a MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public partial class Component : Object
    {
        [NoClone] private GameObject _gameObject;
        [NoClone] internal bool awoken;
        public GameObject gameObject { get => _gameObject; internal set => _gameObject = value; }
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name; set { if (_gameObject != null) _gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        // Called when the component becomes part of an active hierarchy: Awake once, then OnEnable.
        internal virtual void Activate() => awoken = true;
        internal virtual void Deactivate() { }
        internal virtual void SendDestroy() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        [NoClone] internal bool enabledCalled;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!awoken || destroyed || !gameObject.activeInHierarchy) return;
                if (value) SetEnabledState(true); else SetEnabledState(false);
            }
        }
        internal void SetEnabledState(bool on)
        {
            if (on == enabledCalled) return;
            enabledCalled = on;
            OnEnabledChanged(on);
        }
        internal virtual void OnEnabledChanged(bool on) { }
        internal override void Activate()
        {
            base.Activate();
            if (_enabled) SetEnabledState(true);
        }
        internal override void Deactivate() => SetEnabledState(false);
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NoClone] internal bool started;
        [NoClone] private bool _awakeSent;

        internal override void Activate()
        {
            if (!_awakeSent)
            {
                _awakeSent = true;
                awoken = true;
                EngineLoop.Send(this, "Awake");
                if (destroyed || !gameObject.activeInHierarchy) return;
            }
            if (enabled) SetEnabledState(true);
        }
        internal override void OnEnabledChanged(bool on) => EngineLoop.Send(this, on ? "OnEnable" : "OnDisable");
        internal override void SendDestroy()
        {
            if (_awakeSent) EngineLoop.Send(this, "OnDestroy");
            EngineLoop.StopCoroutinesOf(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutinesOf(this);
    }
}
