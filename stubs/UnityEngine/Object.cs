// Stand-in for Unity's object model: Object, GameObject, components, behaviours and the transform
// hierarchy. Nothing is drawn; objects live in StandIn's registry and get their messages from
// StandIn.Frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects register with StandIn when built: game objects in its object list, behaviours once
    /// attached, and any other object as an asset. GameObject owns its components and its transform
    /// links it to parent and children. Changes of activity, enabled state or parent call Refresh,
    /// which sends Awake, OnEnable and OnDisable to behaviours. Destroy only queues an object; Gone
    /// later tears down children first, then components, then unregisters.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere = 0 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed, doomed;

        // Assets (meshes, materials, fonts...) are kept for Resources.FindObjectsOfTypeAll.
        protected Object()
        {
            if (!(this is GameObject) && !(this is Component)) StandIn.assets.Add(this);
        }

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return id; }
        public override int GetHashCode() { return id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !this; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.destroyed, bn = (object)b == null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return (object)o != null && !o.destroyed; }

        // Destruction waits for the end of the frame.
        public static void Destroy(Object o)
        {
            if (o && !o.doomed) { o.doomed = true; StandIn.doomed.Add(o); }
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.keep = true;
        }

        // Only components on active objects are found.
        public static Object[] FindObjectsOfType(Type t)
        {
            if (t == typeof(GameObject)) return StandIn.objects.Where(g => g && g.activeInHierarchy).ToArray();
            return StandIn.objects.Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.components).Where(c => c && t.IsInstanceOfType(c)).ToArray<Object>();
        }

        public static Object FindObjectOfType(Type t) { return FindObjectsOfType(t).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }

        // Runs when the object really goes: messages, then unregistering.
        internal virtual void Gone()
        {
            destroyed = true;
            StandIn.assets.Remove(this);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        bool active = true;

        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity reports an error for a tag that is
        /// not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            StandIn.objects.Add(this);
            transform = (Transform)Attach(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in types)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            transform.Refresh();
        }

        Component Attach(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            components.Add(c);
            c.Attached();
            return c;
        }

        public Component AddComponent(Type t)
        {
            Component c = Attach(t);
            (c as MonoBehaviour)?.Refresh();
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type t) { return components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c)); }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component[] GetComponents(Type t) { return components.Where(c => !c.destroyed && t.IsInstanceOfType(c)).ToArray(); }
        public T[] GetComponents<T>() { return GetComponents(typeof(T)).Cast<T>().ToArray(); }

        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(transform, t, includeInactive, list);
            return list.ToArray();
        }

        static void Collect(Transform at, Type t, bool includeInactive, List<Component> into)
        {
            if (!includeInactive && !at.gameObject.activeInHierarchy) return;
            into.AddRange(at.gameObject.GetComponents(t));
            foreach (Transform c in at.children.ToArray()) Collect(c, t, includeInactive, into);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public Component GetComponentInChildren(Type t, bool includeInactive = false) { return GetComponentsInChildren(t, includeInactive).FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }

        /// <summary>
        /// No activity check is made here, so components on inactive objects are returned; Unity's
        /// default skips inactive game objects.
        /// </summary>
        public Component GetComponentInParent(Type t)
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                Component c = at.gameObject.GetComponent(t);
                if (c) return c;
            }
            return null;
        }

        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

        /// <summary>
        /// Only an exact name is matched here, while Unity also accepts a slash-separated path down
        /// the hierarchy.
        /// </summary>
        public static GameObject Find(string name) { return StandIn.objects.FirstOrDefault(g => g && g.name == name && g.activeInHierarchy); }

        /// <summary>
        /// The type argument is not read and a sphere is always built; Unity builds the primitive
        /// the argument names.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject("Sphere");
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Sphere;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<SphereCollider>();
            return go;
        }

        internal override void Gone()
        {
            foreach (Transform c in transform.children.ToArray()) c.gameObject.Gone();
            foreach (Component c in components.ToArray()) c.Gone();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            StandIn.objects.Remove(this);
            base.Gone();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        // Called once the component sits on its object.
        internal virtual void Attached() { }

        public Component GetComponent(Type t) { return gameObject.GetComponent(t); }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) { return gameObject.GetComponentsInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public Component GetComponentInParent(Type t) { return gameObject.GetComponentInParent(t); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }

        internal override void Gone()
        {
            gameObject.components.Remove(this);
            base.Gone();
        }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get { return on; }
            set { if (on == value) return; on = value; (this as MonoBehaviour)?.Refresh(); }
        }

        public bool isActiveAndEnabled { get { return on && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal enum Message { Awake, OnEnable, OnDisable, Start, Update, LateUpdate, FixedUpdate, OnDestroy }
        static readonly Dictionary<Type, MethodInfo[]> found = new Dictionary<Type, MethodInfo[]>();

        Action[] messages;
        internal bool awoken, live, started;

        internal override void Attached() { StandIn.behaviours.Add(this); }

        // Messages are found by name on the class and its bases, private ones too.
        internal bool Has(Message i)
        {
            if (messages == null)
            {
                MethodInfo[] ms;
                if (!found.TryGetValue(GetType(), out ms))
                {
                    ms = Enum.GetNames(typeof(Message)).Select(n =>
                    {
                        for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        {
                            MethodInfo m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                            if (m != null) return m;
                        }
                        return null;
                    }).ToArray();
                    found[GetType()] = ms;
                }
                messages = ms.Select(m => m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), this, m)).ToArray();
            }
            return messages[(int)i] != null;
        }

        // An exception in a message is logged and the frame goes on, as in Unity.
        internal void Send(Message i)
        {
            if (!Has(i)) return;
            try { messages[(int)i](); }
            catch (Exception e) { Console.WriteLine("[Exception] " + GetType().Name + "." + i + ": " + e); }
        }

        // Brings Awake, OnEnable and OnDisable in step with the object's state.
        internal void Refresh()
        {
            if (destroyed) return;
            bool act = gameObject.activeInHierarchy;
            if (act && !awoken) { awoken = true; Send(Message.Awake); }
            bool now = act && enabled && !destroyed;
            if (now == live) return;
            live = now;
            Send(now ? Message.OnEnable : Message.OnDisable);
        }

        internal override void Gone()
        {
            if (live) { live = false; Send(Message.OnDisable); }
            if (awoken) Send(Message.OnDestroy);
            StandIn.behaviours.Remove(this);
            base.Gone();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform above;
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        bool dirty = true, inverseDirty = true;
        internal int version;
        Matrix4x4 l2w, w2l;
        Quaternion wr;
        Vector3 wp, ws;

        public Transform parent { get { return above; } set { SetParent(value, true); } }
        public Transform root { get { return above == null ? this : above.root; } }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (above != null) above.children.Remove(this);
            above = p;
            if (p != null) p.children.Add(this);
            Changed();
            if (worldPositionStays)
            {
                localPosition = p != null ? p.InverseTransformPoint(pos) : pos;
                localRotation = p != null ? Quaternion.Inverse(p.rotation) * rot : rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Refresh();
        }

        static float Div(float a, float b) { return Mathf.Abs(b) < 1e-8f ? a : a / b; }

        // Activity may have changed below this transform: behaviours catch up.
        internal void Refresh()
        {
            foreach (MonoBehaviour m in gameObject.components.OfType<MonoBehaviour>().ToArray()) m.Refresh();
            foreach (Transform c in children.ToArray()) c.Refresh();
        }

        // Marks this transform and everything below it for a new world matrix.
        void Changed()
        {
            if (dirty) return;
            dirty = inverseDirty = true;
            version++;
            foreach (Transform c in children) c.Changed();
        }

        void Compute()
        {
            if (!dirty) return;
            Matrix4x4 local = Matrix4x4.TRS(lp, lr, ls);
            if (above != null)
            {
                above.Compute();
                l2w = above.l2w * local;
                wr = above.wr * lr;
                ws = Vector3.Scale(above.ws, ls);
            }
            else { l2w = local; wr = lr; ws = ls; }
            wp = new Vector3(l2w.m03, l2w.m13, l2w.m23);
            dirty = false;
        }

        public Vector3 localPosition { get { return lp; } set { lp = value; dirty = false; Changed(); } }
        public Quaternion localRotation { get { return lr; } set { lr = value; dirty = false; Changed(); } }
        public Vector3 localScale { get { return ls; } set { ls = value; dirty = false; Changed(); } }

        public Vector3 position
        {
            get { Compute(); return wp; }
            set { localPosition = above != null ? above.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { Compute(); return wr; }
            set { localRotation = above != null ? Quaternion.Inverse(above.rotation) * value : value; }
        }

        public Vector3 lossyScale { get { Compute(); return ws; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Matrix4x4 localToWorldMatrix { get { Compute(); return l2w; } }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Compute();
                if (inverseDirty) { w2l = l2w.inverse; inverseDirty = false; }
                return w2l;
            }
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.above) if (t == p) return true;
            return false;
        }

        internal override void Gone() { destroyed = true; }
    }

    /// <summary>
    /// These are plain stored values that neither affect each other nor the position; in Unity,
    /// setting offsets, anchors or size updates the related properties and the layout.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }
}
