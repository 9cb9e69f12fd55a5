// Stand-in for Unity's UnityEngine assembly: objects, GameObjects, components and transforms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        string label;

        public virtual string name { get { return label; } set { label = value; } }
        public HideFlags hideFlags { get; set; }

        // A destroyed object counts as null, as in Unity.
        static bool Gone(Object o) { return o is null || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Gone(o); }
        public override bool Equals(object o) { return base.Equals(o); }
        public override int GetHashCode() { return base.GetHashCode(); }

        internal Object Copy()
        {
            var o = (Object)MemberwiseClone();
            o.destroyed = false;
            return o;
        }

        // Takes effect at the end of the current (or next) frame.
        public static void Destroy(Object obj) { if (!(obj is null)) Engine.doomed.Add(obj); }
        public static void DestroyImmediate(Object obj) { Engine.Kill(obj); }
        /// <summary>
        /// This does nothing in this stub, unlike Unity, which keeps the target object alive when a
        /// new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.objects.OfType<T>().Where(o => !o.destroyed &&
                (o is Component c ? c.go.activeInHierarchy : ((GameObject)(Object)o).activeInHierarchy)).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }

        // Deep-copies the GameObject (or a component's GameObject) with its components and children.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var src = original is Component oc ? oc.go : original as GameObject;
            // Only GameObjects and components can be copied in this stub, unlike Unity, which also
            // clones other objects such as ScriptableObjects.
            if (Gone(src)) throw new ArgumentException("The Object you want to instantiate is null or not a GameObject/Component.");
            var map = new Dictionary<Object, Object>();
            var copy = Clone(src, map);
            copy.name = src.name + "(Clone)";
            foreach (var o in map.Values) Repoint(o, map);
            var t = copy.transform;
            Vector3 world = src.transform.position;
            t.parentTransform = parent;
            parent?.kids.Add(t);
            if (worldPositionStays || parent is null) t.position = world;
            Engine.Wake(copy);
            return (T)map[original];
        }

        static GameObject Clone(GameObject g, Dictionary<Object, Object> map)
        {
            // Copy uses MemberwiseClone, so every field is copied, private and non-serialized ones
            // included, and Repoint later remaps all of them. Unity copies only serialized fields,
            // so the other fields of a clone start at their initial values there.
            var c = (GameObject)g.Copy();
            map[g] = c;
            Engine.objects.Add(c);
            c.comps = new List<Component>();
            foreach (var k in g.comps)
            {
                var n = (Component)k.Copy();
                map[k] = n;
                Engine.objects.Add(n);
                c.comps.Add(n);
                n.go = c;
                if (n is Behaviour b) b.awoken = b.started = false;
                if (n is Transform t) { c.transform = t; t.kids = new List<Transform>(); t.parentTransform = null; }
            }
            foreach (var kid in g.transform.kids)
            {
                var kt = Clone(kid.go, map).transform;
                kt.parentTransform = c.transform;
                c.transform.kids.Add(kt);
            }
            return c;
        }

        // Fields that point at an object inside the copied hierarchy now point at its copy.
        static void Repoint(Object o, Dictionary<Object, Object> map)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(o) is Object v && map.TryGetValue(v, out var n)) f.SetValue(o, n);
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> comps = new List<Component>();
        bool on = true;

        public Transform transform { get; internal set; }
        public bool activeInHierarchy { get { return on && (transform.parentTransform is null || transform.parentTransform.go.activeInHierarchy); } }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.objects.Add(this);
            Attach(new Transform());
            foreach (var t in components) AddComponent(t);
        }

        void Attach(Component c)
        {
            c.go = this;
            comps.Add(c);
            Engine.objects.Add(c);
            if (c is Transform t) transform = t;
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                // A RectTransform takes the plain Transform's place.
                var old = transform;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.parentTransform = old.parentTransform;
                nt.kids = old.kids;
                nt.local = old.local;
                foreach (var k in nt.kids) k.parentTransform = nt;
                if (old.parentTransform is Transform p) p.kids[p.kids.IndexOf(old)] = nt;
                comps.Remove(old);
                old.destroyed = true;
                Attach(nt);
                return nt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) { b.awoken = true; Engine.Send(b, "Awake"); }
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public void SetActive(bool value)
        {
            if (on != value) Engine.Change(this, () => on = value);
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in comps) if (c is T t) list.Add(t);
            foreach (var k in transform.kids) k.go.Collect(list, includeInactive);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; !(t is null); t = t.parentTransform)
            {
                if (!t.go.activeInHierarchy) continue;
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public override string name { get { return go.name; } set { go.name = value; } }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal bool awoken, started;

        public bool enabled
        {
            get { return on; }
            // Turning the component off sends OnDisable, but turning it back on sends no OnEnable
            // in this stub. Unity calls OnEnable when an enabled Behaviour on an active GameObject
            // is switched on again.
            set { bool was = Running; on = value; if (was && !Running) Engine.Send(this, "OnDisable"); }
        }

        // Awake has run and it is enabled on an active, live GameObject.
        internal bool Running { get { return awoken && on && !destroyed && go.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour { }

    // No rotation or scale: the world position is the sum of the local positions up the chain.
    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> kids = new List<Transform>();
        internal Vector3 local;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public Transform GetChild(int index) { return kids[index]; }

        public Vector3 position
        {
            get { return parentTransform is null ? local : parentTransform.position + local; }
            set { local = parentTransform is null ? value : value - parentTransform.position; }
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentTransform)) return;
            Vector3 world = position;
            Engine.Change(go, () =>
            {
                parentTransform?.kids.Remove(this);
                parentTransform = p;
                p?.kids.Add(this);
            });
            if (worldPositionStays) position = world;
        }
    }

    // Pivot at the centre; anchoredPosition is the offset from the parent's position.
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        public Vector2 anchoredPosition
        {
            get { return local; }
            set { local = new Vector3(value.x, value.y, local.z); }
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array, or one shorter than four, throws in this stub. Unity logs an error
            // instead and leaves the array unchanged.
            Vector3 p = position;
            float w = sizeDelta.x / 2, h = sizeDelta.y / 2;
            fourCornersArray[0] = new Vector3(p.x - w, p.y - h, p.z);
            fourCornersArray[1] = new Vector3(p.x - w, p.y + h, p.z);
            fourCornersArray[2] = new Vector3(p.x + w, p.y + h, p.z);
            fourCornersArray[3] = new Vector3(p.x + w, p.y - h, p.z);
        }
    }
}
