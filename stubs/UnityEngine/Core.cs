// Stand-in for UnityEngine's object model: objects, game objects, components, behaviours and
// coroutines (the real engine is not available here). The frame loop is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool m_Destroyed;

        private static bool Alive(Object o) { return (object)o != null && !o.m_Destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !Alive(a), bNull = !Alive(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !Alive(this); }
        public override int GetHashCode() { return RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj) && !Engine.PendingDestroy.Contains(obj)) Engine.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
            OnDestroyed();
        }

        /// <summary>Called once when this object is destroyed.</summary>
        protected internal virtual void OnDestroyed() { }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Clone(go, null);
            if (original is Component c)
            {
                var map = new Dictionary<object, object>();
                Clone(c.gameObject, map);
                return (T)map[c];
            }
            // Other objects, such as ScriptableObjects, are copied shallowly here, so reference
            // fields like lists are shared with the original; Unity's Instantiate makes its own
            // copy of their serialized data.
            Object copy = (Object)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return copy;
        }

        /// <summary>
        /// Clones a hierarchy: every game object and component, fields copied, references into the
        /// original hierarchy pointed at the clone's own parts. Awake runs on the active clone.
        /// </summary>
        private static GameObject Clone(GameObject original, Dictionary<object, object> map)
        {
            map = map ?? new Dictionary<object, object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneObjects(original, null, map, pairs);
            root.name = original.name + "(Clone)";
            root.transform.localPosition = original.transform.position;
            root.transform.localRotation = original.transform.rotation;
            root.transform.localScale = original.transform.localScale;
            foreach (var p in pairs)
            {
                CopyFields(p.Key, p.Value, map);
                if (p.Value is MonoBehaviour mb) mb.m_Awoken = mb.m_Started = false;
            }
            if (root.activeInHierarchy) root.AwakeTree();
            return root;
        }

        private static GameObject CloneObjects(GameObject src, Transform parent, Dictionary<object, object> map,
            List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            map[st] = t;
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform) continue;
                Component copy = go.AddComponentNoAwake(c.GetType());
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in st.m_Children.ToArray()) CloneObjects(child.gameObject, t, map, pairs);
            return go;
        }

        /// <summary>
        /// Every instance field declared below Component is copied here, private and unserialized
        /// ones included; Unity's Instantiate copies only serialized fields and leaves the rest at
        /// their initial values.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
            }
        }

        /// <summary>Objects of the cloned hierarchy map to their clones; lists, arrays and plain serializable classes are copied.</summary>
        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(Remap(item, map));
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(value is Delegate) && !(type.Namespace ?? "").StartsWith("System"))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        /// <summary>Every game object not yet destroyed, in creation order.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_Dying;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            m_Transform = (Transform)AddComponentNoAwake(typeof(Transform));
        }

        private readonly Transform m_Transform;
        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get { return m_ActiveSelf && !m_Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only Awake is sent here when an object becomes active; Unity also sends OnEnable, and
        /// OnDisable on deactivation, neither of which this stub ever calls.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            if (activeInHierarchy) AwakeTree();
        }

        /// <summary>Runs Awake on the behaviours below this object that have not had it yet.</summary>
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour mb) mb.AwakeOnce();
            foreach (Transform child in transform.m_Children.ToArray()) child.gameObject.AwakeTree();
        }

        internal Component AddComponentNoAwake(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            return c;
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            Component c = AddComponentNoAwake(type);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.AwakeOnce();
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && c) return c;
            return null;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t && c) list.Add(t);
            return list.ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            return Array.FindAll(GetComponents<Component>(), type.IsInstanceOfType);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.m_Children) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.CreatePrimitiveMesh(type);
            go.AddComponent<MeshRenderer>();
            // Only the cube gets a collider here; Unity gives every primitive one, with sphere and
            // capsule colliders for the round shapes and a mesh collider for planes and quads.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            m_Dying = true;
            Transform self = transform;
            foreach (Transform child in self.m_Children.ToArray()) child.gameObject.DestroyNow();
            for (int i = m_Components.Count - 1; i >= 0; i--) m_Components[i].DestroyNow();
            if (self.m_Parent != null) self.m_Parent.m_Children.Remove(self);
            Live.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.transform; } }
        public new string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }
        public string tag { get { return m_GameObject.tag; } set { m_GameObject.tag = value; } }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return m_GameObject.GetComponents(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }
        public override string ToString() { return m_GameObject.name + " (" + GetType().Name + ")"; }

        internal override void DestroyNow()
        {
            if (this is Transform && !m_GameObject.m_Dying) return;
            m_GameObject.m_Components.Remove(this);
            if (this is MonoBehaviour mb && mb.m_Awoken) Engine.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so changing it sends neither OnEnable nor OnDisable, unlike Unity's
        /// enabled property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();
        internal object Waiting;
        internal int Frame = -1;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routines.Push(routine);
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;

        internal void AwakeOnce()
        {
            if (m_Awoken) return;
            m_Awoken = true;
            Engine.Send(this, "Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Engine.Coroutines.Add(co);
            Engine.Advance(co);
            return co;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // No Awake is sent to the new instance here, whereas Unity's CreateInstance calls
            // Awake on it.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }
}
