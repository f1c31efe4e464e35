// Stand-in for Unity's object model (Least Count runs without Unity): Object with fake null, GameObject, components, Transform/RectTransform hierarchy, behaviours and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Objects compare equal to null once destroyed, and Destroy is queued until the host's end of
    /// frame. Transforms keep parent and child lists, and each Transform is also tracked as a root
    /// while it has no parent. Positions here ignore rotation and scale.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool destroyed, doomed;
        string objName = "";
        static int nextId;
        readonly int id = ++nextId;

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().Name})";

        /// <summary>Destroyed at the end of the frame, as Unity does.</summary>
        public static void Destroy(Object obj) { if (!Dead(obj)) PlayerLoopHost.QueueDestroy(obj); }
        /// <summary>
        /// The delay t is ignored here, whereas Unity waits t seconds before destroying the object.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) PlayerLoopHost.DestroyNow(obj); }

        public static T FindAnyObjectByType<T>() where T : Object => PlayerLoopHost.Live<T>().FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();
        /// <summary>
        /// The sort mode is ignored here, whereas Unity sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => PlayerLoopHost.Live<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type t) { m_Type0 = t; }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal Transform tr;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tr = new Transform();
            tr.go = this;
            this.components.Add(tr);
            PlayerLoopHost.roots.Add(tr);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (tr.parentT == null || tr.parentT.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            var before = PlayerLoopHost.Snapshot(tr);
            active = value;
            PlayerLoopHost.Notify(before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform)) MakeRect();
                return tr;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 == typeof(RectTransform)) MakeRect();
                else if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) return null;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) PlayerLoopHost.Attach(mb);
            return c;
        }

        void MakeRect()
        {
            if (tr is RectTransform) return;
            var rt = new RectTransform { go = this, parentT = tr.parentT, localPosition = tr.localPosition, localRotation = tr.localRotation, localScale = tr.localScale };
            rt.kids.AddRange(tr.kids);
            foreach (var k in rt.kids) k.parentT = rt;
            var list = tr.parentT != null ? tr.parentT.kids : PlayerLoopHost.roots;
            list[list.IndexOf(tr)] = rt;
            components[components.IndexOf(tr)] = rt;
            tr.destroyed = true;
            tr = rt;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInParent<T>() => tr.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => tr.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => tr.GetComponentsInChildren<T>(includeInactive);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public override string name { get => go?.name ?? ""; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parentT)
            {
                var c = t.go.GetComponent<T>();
                if (c != null && t.go.activeInHierarchy) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.go.activeInHierarchy) return;
                list.AddRange(t.go.GetComponents<T>());
                foreach (var k in t.kids.ToArray()) Walk(k);
            }
            Walk(transform);
            return list.ToArray();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> kids = new();
        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        Vector3 euler;
        /// <summary>
        /// Setting localRotation directly leaves this value unchanged here, whereas Unity derives
        /// the Euler angles from the rotation.
        /// </summary>
        public Vector3 localEulerAngles { get => euler; set { euler = value; localRotation = Quaternion.Euler(value); } }
        /// <summary>
        /// World position here is only the sum of the local offsets up the chain. Unity also
        /// applies each parent's rotation and scale, and TransformPoint below ignores them too.
        /// </summary>
        public Vector3 position { get => parentT == null ? Local : parentT.position + Local; set => localPosition = value - (parentT?.position ?? Vector3.zero) - (Local - localPosition); }
        internal virtual Vector3 Local => localPosition;
        public Vector3 TransformPoint(Vector3 p) => position + p;
        public Vector3 InverseTransformPoint(Vector3 p) => p - position;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => kids.Count;
        public Transform GetChild(int i) => kids[i];
        public IEnumerator GetEnumerator() => kids.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// worldPositionStays is ignored here. localPosition never changes, so the world position
        /// moves with the new parent, whereas Unity with true keeps the world position.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT || p == this) return;
            var before = PlayerLoopHost.Snapshot(this);
            (parentT != null ? parentT.kids : PlayerLoopHost.roots).Remove(this);
            parentT = p;
            (p != null ? p.kids : PlayerLoopHost.roots).Add(this);
            PlayerLoopHost.Notify(before);
        }

        List<Transform> Siblings => parentT != null ? parentT.kids : PlayerLoopHost.roots;
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int i) { var s = Siblings; s.Remove(this); s.Insert(Math.Clamp(i, 0, s.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.kids.FirstOrDefault(k => !k.destroyed && k.go.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { var off = value - offsetMin; sizeDelta -= off; anchoredPosition += Vector2.Scale(off, Vector2.one - pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { var off = value - offsetMax; sizeDelta += off; anchoredPosition += Vector2.Scale(off, pivot); } }
        internal override Vector3 Local => localPosition + (Vector3)anchoredPosition;

        /// <summary>Size: sizeDelta plus the stretched share of the parent's size.</summary>
        public Rect rect
        {
            get
            {
                var ps = parentT is RectTransform pr ? pr.rect.size : new Vector2(Screen.width, Screen.height);
                var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ps);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// The corners ignore rotation and scale here, unlike Unity.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect; var p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin); corners[1] = p + new Vector3(r.xMin, r.yMax);
            corners[2] = p + new Vector3(r.xMax, r.yMax); corners[3] = p + new Vector3(r.xMax, r.yMin);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen points are taken as the canvas's space with (0,0) at the bottom left.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 local)
        {
            // The camera and the rect's rotation and scale are ignored here, and the result is
            // always true, whereas Unity returns false when the point misses the rect's plane.
            local = screenPoint - new Vector2(Screen.width / 2f, Screen.height / 2f) - (Vector2)rect.position;
            return true;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb && mb.awoken && go.activeInHierarchy) PlayerLoopHost.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && !destroyed && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoopHost.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine c) { if (c != null) c.stopped = true; }
        public void StopAllCoroutines() => PlayerLoopHost.StopAll(this);
        public bool useGUILayout { get; set; }
        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal object waiting;
        internal float until;
        internal bool stopped, done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float s; public WaitForSeconds(float seconds) { s = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float s; public WaitForSecondsRealtime(float time) { s = time; } }
    public class AsyncOperation : YieldInstruction
    {
        internal System.Threading.Tasks.Task task;
        public bool isDone => task == null || task.IsCompleted;
        /// <summary>
        /// Only 0 or 1 here, whereas Unity reports fractional progress.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }
}
