// Stand-in for Unity's engine (UnityEngine), not Unity's code: the object model, the
// hierarchy, copying and destroying, as the plug-in relies on them. The frame loop is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    /// <summary>
    /// Only None exists here, unlike Unity, which also has InstanceID.
    /// </summary>
    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }

        /// <summary>
        /// A destroyed object compares equal to null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Copies the whole hierarchy: new components with their public and [SerializeField] fields,
        /// references into the copied hierarchy re-pointed into the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component source && !(source is Transform))
                {
                    CopyFields(source, pair.Value, source.GetType(), map);
                }
            }

            copy.name = original.name + "(Clone)";
            if (parent != null)
            {
                copy.transform.SetParent(parent);
            }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Engine.Wake(copy);
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { m_active = source.m_active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.m_localPosition = source.transform.m_localPosition;
            copy.transform.m_localRotation = source.transform.m_localRotation;
            foreach (Component c in source.m_components.Skip(1))
            {
                map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            }
            foreach (Transform child in source.transform.m_children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static readonly object Keep = new object();

        private static void CopyFields(object source, object target, Type type, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = f.IsPublic ? !f.IsNotSerialized : f.IsDefined(typeof(SerializeField));
                    if (!serialized || f.IsInitOnly)
                    {
                        continue;
                    }
                    object value = CopyValue(f.GetValue(source), map);
                    if (value != Keep)
                    {
                        f.SetValue(target, value);
                    }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType)
            {
                return value;
            }
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            }
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item, map));
                }
                return copy;
            }
            if (type.IsSerializable && type.Assembly != typeof(object).Assembly)
            {
                object copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, type, map);
                return copy;
            }
            return Keep;
        }

        /// <summary>
        /// Takes effect at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                Engine.s_pendingDestroy.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go)
            {
                go.DestroyNow();
            }
            else if (obj is Component c && c.gameObject != null)
            {
                c.gameObject.RemoveComponent(c);
            }
        }

        /// <summary>
        /// Live components on objects active in the hierarchy.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.s_objects.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(new Transform());
            Engine.s_objects.Add(this);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Components of an object that becomes active in the hierarchy for the first time wake up.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            Engine.Wake(this);
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            m_components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            Engine.Wake(this);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (m_components.Remove(c))
            {
                Engine.Dispose(c);
            }
        }

        internal void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            foreach (Transform child in transform.m_children.ToList())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in m_components.ToList())
            {
                Engine.Dispose(c);
            }
            transform.SetParent(null);
            m_destroyed = true;
            Engine.s_objects.Remove(this);
        }

        public static GameObject Find(string name)
        {
            return Engine.s_objects.FirstOrDefault(go => go.name == name && go.activeInHierarchy);
        }

        internal IEnumerable<GameObject> SelfAndChildren(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            yield return this;
            foreach (Transform child in transform.m_children.ToList())
            {
                foreach (GameObject go in child.gameObject.SelfAndChildren(includeInactive))
                {
                    yield return go;
                }
            }
        }

        internal IEnumerable<GameObject> SelfAndParents(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    yield return t.gameObject;
                }
            }
        }

        private static T First<T>(IEnumerable<GameObject> objects) => objects.SelectMany(go => go.m_components.OfType<T>()).FirstOrDefault();

        private static T[] All<T>(IEnumerable<GameObject> objects) => objects.SelectMany(go => go.m_components.OfType<T>()).ToArray();

        public T GetComponent<T>() => First<T>(new[] { this });

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => First<T>(SelfAndChildren(includeInactive));

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => All<T>(SelfAndChildren(includeInactive));

        public T GetComponentInParent<T>(bool includeInactive = false) => First<T>(SelfAndParents(includeInactive));

        public T[] GetComponentsInParent<T>(bool includeInactive = false) => All<T>(SelfAndParents(includeInactive));
    }

    public class Component : Object
    {
        internal bool m_awake;
        internal bool m_started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled calls nothing here, unlike Unity, which calls OnEnable or OnDisable as
        /// it changes.
        /// </summary>
        [field: SerializeField]
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs to the first yield at once, then resumes once a frame.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                Engine.s_coroutines.Add(new Engine.Coroutine { Owner = this, Routine = routine, Frame = Engine.s_frame });
            }
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value);
        }

        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// Only direct children are searched, by exact name, unlike Unity's Transform.Find, which
        /// also follows a path such as "a/b" down the hierarchy.
        /// </summary>
        public Transform Find(string name) => m_children.FirstOrDefault(c => c.name == name);
        public bool IsChildOf(Transform other) => this == other || (m_parent != null && m_parent.IsChildOf(other));

        /// <summary>
        /// With worldPositionStays the world position and rotation are kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value;
        }

        /// <summary>
        /// There is no scale: a child's world position uses only its parent's position and
        /// rotation, unlike Unity, where the parent's localScale also scales it.
        /// </summary>
        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.position + m_parent.rotation * m_localPosition;
            set => m_localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
    }
}
