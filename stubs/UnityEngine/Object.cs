// Stand-in for the Unity engine's object model: objects, game objects with components, and
// transforms with children. Not Unity itself; only what the plug-in, the host and the tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null, as in Unity.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        internal virtual Object Clone() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();

        /// <summary>
        /// Unity also applies the rotation argument; this stub ignores it and sets only the
        /// position.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Instantiate(original);
            copy.transform.position = position;
            return copy;
        }

        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? ((Component)target).gameObject;
            go.MoveToScene(Engine.dontDestroyScene);
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            Engine.AllGameObjects().Where(go => go.activeInHierarchy).SelectMany(go => go.GetComponents<T>()).ToArray();
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        internal override Object Clone()
        {
            var copy = (MonoBehaviour)base.Clone();
            copy.awoken = false;
            return copy;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type requiredComponent) { type = requiredComponent; }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            // Unity applies the parent's rotation and scale as well; here a world position is only
            // the parent's position plus the local offset.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        /// <summary>
        /// Unity accepts a null parent and makes the object a root again; here a null parent throws
        /// when the child is added to its list.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            if (parent != null) parent.children.Remove(this);
            else gameObject.MoveToScene(null);
            parent = newParent;
            newParent.children.Add(this);
            if (worldPositionStays) position = world;
        }

        internal void Detach()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        /// <summary>
        /// Unity also takes a slash-separated path to a deeper descendant; this stub matches only
        /// the name of a direct child.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform { gameObject = this };
            components.Add(t);
            MoveToScene(Engine.activeScene);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(transform.parent == null ? sceneData : transform.parent.gameObject.scene.data);

        internal void MoveToScene(SceneData target)
        {
            sceneData?.roots.Remove(this);
            sceneData = target;
            target?.roots.Add(this);
        }

        public void SetActive(bool value)
        {
            _active = value;
            if (value) Engine.Awaken(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (var required in componentType.GetCustomAttributes<RequireComponent>())
            {
                if (!components.Any(c => required.type.IsInstanceOfType(c))) AddComponent(required.type);
            }
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            Engine.Awaken(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public static GameObject Find(string name) =>
            Engine.AllGameObjects().FirstOrDefault(go => go.name == name && go.activeInHierarchy);

        // Copies the object with its components and children, as Instantiate does.
        internal override Object Clone()
        {
            var copy = CloneAs(name + "(Clone)");
            Engine.Awaken(copy);
            return copy;
        }

        private GameObject CloneAs(string copyName)
        {
            var copy = new GameObject(copyName) { _active = _active };
            foreach (var c in components.Skip(1))
            {
                var cc = (Component)c.Clone();
                cc.gameObject = copy;
                copy.components.Add(cc);
            }
            copy.transform.position = transform.position;
            foreach (var child in transform.children)
            {
                var childCopy = child.gameObject.CloneAs(child.name);
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.transform.localPosition = child.localPosition;
            }
            return copy;
        }
    }
}
