// Stand-in for Unity's UnityEngine.CoreModule: objects, components and a transform tree, with
// only the members the project and the stand-in game call. No rendering, no physics: Destroy
// makes an object false at once, AddComponent runs Awake, StartCoroutine steps the routine to its
// end before it returns, and a frame (the player's) runs Start once for each behaviour.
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
        internal bool destroyed;
        internal bool keepOnLoad;

        private string ownName;

        // A component's name is its object's.
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : ownName;
            set
            {
                if (this is Component c && c.gameObject != null) c.gameObject.name = value;
                else ownName = value;
            }
        }

        public static implicit operator bool(Object o) => !IsGone(o);

        public static bool operator ==(Object a, Object b) => IsGone(a) ? IsGone(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsGone(this);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        internal Object Copy() => (Object)MemberwiseClone();

        private static bool IsGone(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static void Destroy(Object target)
        {
            if (IsGone(target))
                return;
            if (target is GameObject go)
            {
                // This stub detaches a destroyed object from its parent at once, so the parent's
                // childCount drops immediately. Unity leaves it in place until the frame ends.
                go.transform.SetParent(null);
                go.MarkDestroyed();
            }
            else if (target is Component component)
            {
                // Any component is removed here, Transform included. Unity refuses to destroy a
                // Transform component and logs an error instead.
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
            else
                target.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null)
                go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        /// <summary>
        /// worldPositionStays is ignored in this stub. In Unity, false keeps the local position
        /// rather than the world position under the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is GameObject go)
                return (T)(Object)go.Clone(parent, original.name + "(Clone)");
            if (original is Component component)
            {
                GameObject copy = component.gameObject.Clone(parent, component.gameObject.name + "(Clone)");
                return (T)(Object)copy.components[component.gameObject.components.IndexOf(component)];
            }
            var clone = (T)original.Copy();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>()
                .Where(c => !(c is Behaviour b) || b.enabled).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal Scene scene;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            var transform = new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            lock (all) all.Add(this);
            foreach (Type type in components)
                AddComponent(type);
        }

        internal static List<GameObject> Live()
        {
            lock (all) return all.Where(g => !g.destroyed).ToList();
        }

        public Transform transform => (Transform)components[0];

        public GameObject gameObject => this;

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes in this stub. Unity also runs OnEnable or OnDisable, and Awake on
        /// first activation, on the affected behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even on an inactive object. Unity holds Awake back until the object
            // becomes active in the hierarchy.
            if (component is MonoBehaviour behaviour)
                behaviour.Call("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            Tree(includeInactive).SelectMany(g => g.components).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToList())
                foreach (GameObject g in child.gameObject.Tree(includeInactive))
                    yield return g;
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (Component c in components)
                c.destroyed = true;
            foreach (Transform child in transform.Children.ToList())
                child.gameObject.MarkDestroyed();
            lock (all) all.Remove(this);
        }

        internal GameObject Clone(Transform parent, string cloneName)
        {
            var copy = new GameObject(cloneName) { active = active };
            copy.transform.position = transform.position;
            copy.transform.SetParent(parent);
            foreach (Component c in components.Skip(1))
            {
                // MemberwiseClone leaves reference-type fields shared between the original and the
                // copy. Unity's Instantiate gives the copy its own serialized values.
                var component = (Component)c.Copy();
                component.gameObject = copy;
                copy.components.Add(component);
            }
            foreach (Transform child in transform.Children)
                child.gameObject.Clone(copy.transform, child.gameObject.name);
            foreach (MonoBehaviour behaviour in copy.components.OfType<MonoBehaviour>())
                behaviour.Call("Awake");
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private bool started;

        // A frame: Start runs once for every live, enabled behaviour that hasn't started yet,
        // including those added meanwhile.
        internal static void Frame()
        {
            MonoBehaviour next;
            while ((next = GameObject.Live().Where(g => g.activeInHierarchy).SelectMany(g => g.components)
                .OfType<MonoBehaviour>().FirstOrDefault(b => !b.started && b.enabled && !b.destroyed)) != null)
            {
                next.started = true;
                next.Call("Start");
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine.Run(routine);
            return new Coroutine();
        }

        internal void Call(string method)
        {
            MethodInfo m = null;
            for (Type t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try
            {
                object result = m?.Invoke(this, null);
                if (result is IEnumerator routine)
                    StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();

        internal List<Transform> Children => children;

        public Vector3 position { get; set; }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public int childCount => children.Count;

        public void SetParent(Transform value)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];

        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public void SetAsLastSibling()
        {
            if (parentTransform == null)
                return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.gameObject.name == part);
                if (at == null)
                    return null;
            }
            return at;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This stub returns any enabled camera on an active object. Unity returns only an enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();

        public float orthographicSize { get; set; } = 5;
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public readonly int width;
        public readonly int height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        // A blank placeholder image: every pixel transparent black.
        public byte[] EncodeToPNG() => Png.Blank(width, height);
    }

    public sealed class Sprite : Object
    {
    }
}
