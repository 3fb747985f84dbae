// Stand-in for Unity's UnityEngine core module (not Unity itself): the object, game object,
// component and transform model that the plugin and the game stand-in use. No rendering, physics
// or native code; Destroy takes effect at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in memory: a game object holds a list of components with its
    /// Transform first, Instantiate clones a hierarchy and remaps references into it, and Destroy
    /// marks objects so they count as false.
    /// </summary>
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>As in Unity, a destroyed object counts as false.</summary>
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Component component && !(obj is Transform))
            {
                component.gameObject.components.Remove(component);
                Engine.Destroyed(component);
            }
            // A Transform is left in its game object but still marked here, so it then counts as
            // false; Unity refuses to destroy a Transform.
            obj.destroyed = true;
        }

        /// <summary>
        /// Copies the hierarchy with every component; references inside the copied hierarchy point
        /// at the copies. The copy is named "&lt;name&gt;(Clone)".
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored; Unity uses it to keep or reset the copy's pose under
            // the parent.
            var map = new Dictionary<Object, Object>();
            GameObject copy = original.CloneInto(map);
            foreach (Component c in map.Values.OfType<Component>())
            {
                c.Remap(map);
            }
            copy.name = original.name + "(Clone)";
            if (parent)
            {
                copy.transform.SetParent(parent);
            }
            else
            {
                SceneManager.AddRoot(copy);
            }
            foreach (Component c in map.Values.OfType<Component>())
            {
                Engine.Awake(c);
            }
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // rotation is ignored and only the position is set, unlike Unity, which sets both.
            GameObject copy = Instantiate(original, null, false);
            copy.transform.position = position;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            SceneManager.AddBuilt(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag, so no OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs before AddComponent returns, as in Unity.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Engine.Awake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();

        /// <summary>Searches the active objects of the loaded scene.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                Transform found = root.transform.GetComponentsInChildren<Transform>(false)
                    .FirstOrDefault(t => t.name == name);
                if (found)
                {
                    return found.gameObject;
                }
            }
            return null;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        internal GameObject CloneInto(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { active = active };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.CopyPose(transform);
            foreach (Component c in components.Skip(1))
            {
                Component clone = c.Clone();
                copy.Attach(clone);
                map[c] = clone;
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.CloneInto(map).transform.SetParent(copy.transform);
            }
            return copy;
        }

        internal void DestroyHierarchy()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Destroy(transform.GetChild(i).gameObject);
            }
            foreach (Component c in components.AsEnumerable().Reverse().ToArray())
            {
                Destroy(c);
            }
            transform.SetParent(null);
            SceneManager.RemoveRoot(this);
            transform.destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        /// <summary>A component is named after its game object, as in Unity.</summary>
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        /// <summary>Depth first from this object, itself included; inactive objects only on request.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    return;
                }
                found.AddRange(t.gameObject.components.OfType<T>());
                for (int i = 0; i < t.childCount; i++)
                {
                    Walk(t.GetChild(i));
                }
            }
            Walk(transform);
            return found.ToArray();
        }

        /// <summary>
        /// Makes a shallow copy, so a List field is shared by the original and the copy, and Remap
        /// leaves it unchanged; Unity copies serialized lists.
        /// </summary>
        internal Component Clone() => (Component)MemberwiseClone();

        /// <summary>Points fields (and arrays) that name copied objects at their copies.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    if (value is Object o && map.TryGetValue(o, out Object copy))
                    {
                        field.SetValue(this, copy);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        Array mapped = (Array)array.Clone();
                        for (int i = 0; i < mapped.Length; i++)
                        {
                            if (mapped.GetValue(i) is Object item && map.TryGetValue(item, out Object itemCopy))
                            {
                                mapped.SetValue(itemCopy, i);
                            }
                        }
                        field.SetValue(this, mapped);
                    }
                }
            }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        /// <summary>
        /// The position is stored on each transform and does not follow its parent, unlike Unity's
        /// world position.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            if (newParent)
            {
                newParent.children.Add(this);
                SceneManager.RemoveRoot(gameObject);
            }
        }

        /// <summary>Walks a "/"-separated path of child names; inactive children count.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (!current)
                {
                    return null;
                }
            }
            return current;
        }

        internal void CopyPose(Transform other)
        {
            position = other.position;
            localScale = other.localScale;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }
}
