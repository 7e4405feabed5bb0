// Stand-in for the Unity engine: objects, game objects, components and the transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static void Destroy(Object obj) { PlayerLoop.destroyQueue.Add(obj); }
        public static void DestroyImmediate(Object obj) { obj.DestroyNow(); }
        /// <summary>
        /// Does nothing here; Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Only game objects can be cloned here, and the copy keeps the original's name; Unity also
        /// clones components and other objects and appends (Clone) to the name.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            GameObject copy = ((GameObject)original).Clone();
            copy.Place();
            if (copy.activeInHierarchy) PlayerLoop.Activation(copy, true, true);
            return copy;
        }

        internal virtual void DestroyNow() { destroyed = true; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        public int layer;
        internal readonly List<Component> components = new List<Component>();
        internal bool prefab;
        bool active = true;
        readonly Transform _transform = new Transform();

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool prefab)
        {
            this.name = name;
            this.prefab = prefab;
            _transform.gameObject = this;
            components.Add(_transform);
            if (!prefab) PlayerLoop.roots.Add(this);
        }

        public Transform transform { get { return _transform; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get { return !prefab && !destroyed && active && ((object)_transform.parent == null || _transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) PlayerLoop.Activation(this, value, true);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            MonoBehaviour b = c as MonoBehaviour;
            if ((object)b != null && activeInHierarchy) PlayerLoop.Awaken(b);
            return c;
        }

        // Unity 4's AddComponent("ClassName"): the class is looked up over the loaded assemblies.
        public Component AddComponent(string className)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(className, false);
                if (type != null && typeof(Component).IsAssignableFrom(type)) return AddComponent(type);
            }
            Debug.LogError("AddComponent: no component class named " + className);
            return null;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components) { T t = c as T; if ((object)t != null) return t; }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) { T t = c as T; if ((object)t != null) found.Add(t); }
            foreach (Transform child in _transform.children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// A name containing '/' is matched literally here, while Unity treats it as a hierarchy
        /// path.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject root in PlayerLoop.roots.ToArray())
            {
                GameObject found = root.FindActive(name);
                if ((object)found != null) return found;
            }
            return null;
        }

        GameObject FindActive(string name)
        {
            if (!activeInHierarchy) return null;
            if (this.name == name) return this;
            foreach (Transform child in _transform.children)
            {
                GameObject found = child.gameObject.FindActive(name);
                if ((object)found != null) return found;
            }
            return null;
        }

        internal GameObject Clone()
        {
            GameObject copy = new GameObject(name, true);
            copy.layer = layer;
            copy.active = active;
            copy._transform.localPosition = _transform.localPosition;
            foreach (Component c in components)
            {
                if (!(c is Transform)) copy.components.Add(c.CloneFor(copy));
            }
            foreach (Transform child in _transform.children) child.gameObject.Clone()._transform.parent = copy._transform;
            return copy;
        }

        // Brings a cloned prefab hierarchy into the scene.
        internal void Place()
        {
            prefab = false;
            foreach (Transform child in _transform.children) child.gameObject.Place();
            if ((object)_transform.parent == null) PlayerLoop.roots.Add(this);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in _transform.children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (Component c in components.ToArray()) c.Release(wasActive);
            destroyed = true;
            _transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        internal Component CloneFor(GameObject owner)
        {
            // A shallow copy: arrays and lists are shared with the original, and references to
            // objects inside the hierarchy still point at the original. Unity copies serialized
            // fields and remaps those references to the clones.
            Component c = (Component)MemberwiseClone();
            c.gameObject = owner;
            MonoBehaviour b = c as MonoBehaviour;
            if ((object)b != null) b.awoken = b.started = false;
            return c;
        }

        internal void Release(bool wasActive)
        {
            MonoBehaviour b = this as MonoBehaviour;
            if ((object)b != null && b.awoken)
            {
                if (wasActive) PlayerLoop.Send(b, "OnDisable");
                PlayerLoop.Send(b, "OnDestroy");
            }
            destroyed = true;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            gameObject.components.Remove(this);
            Release(gameObject.activeInHierarchy);
        }
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;

        public Transform parent
        {
            get { return _parent; }
            set
            {
                // Only the link changes and localPosition stays as it was, whereas Unity's parent
                // setter keeps the world position.
                if ((object)_parent != null) _parent.children.Remove(this);
                else PlayerLoop.roots.Remove(gameObject);
                _parent = value;
                if ((object)value != null) value.children.Add(this);
                else if (!gameObject.prefab && !gameObject.destroyed) PlayerLoop.roots.Add(gameObject);
            }
        }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        // Finds a child by a path of names ("a/b"), inactive children included.
        public Transform Find(string name)
        {
            Transform t = this;
            foreach (string part in name.Split('/'))
            {
                t = t.children.Find(c => c.gameObject.name == part);
                if ((object)t == null) return null;
            }
            return t;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) { return PlayerLoop.StartCoroutine(this, routine); }
    }

    public enum CameraClearFlags { Depth }

    public class Camera : Component
    {
        public float depth;
        public CameraClearFlags clearFlags;
        public bool orthographic;
        public float orthographicSize;
        public float nearClipPlane;
        public float farClipPlane;
        public int cullingMask;
        public int eventMask;
    }
}
