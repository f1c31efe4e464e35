// Stand-in for Unity's player loop (Least Count runs without Unity): frames, messages, coroutines, end-of-frame destroys, pointer events and the `screen` text dump.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>The headless engine: steps frames, owns the live objects and sends pointer events.</summary>
    public static class PlayerLoopHost
    {
        /// <summary>
        /// Unity's player loop is run headless here. Attach wakes behaviours and lists those that
        /// have frame messages, and Step then sends Start, Update, coroutine steps and LateUpdate
        /// before flushing queued destroys. Activation and parent changes take a Snapshot before
        /// the change and call Notify after it to send OnEnable and OnDisable. Clicks, hovers and
        /// drags are turned into pointer-handler calls on the hierarchy.
        /// </summary>
        internal static readonly List<Transform> roots = new();
        static readonly List<MonoBehaviour> behaviours = new();
        static readonly List<Coroutine> coroutines = new();
        static readonly List<Object> pendingDestroy = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        static bool quitRequested;

        /// <summary>True once Application.Quit has been called and OnApplicationQuit delivered.</summary>
        public static bool HasQuit { get; private set; }
        /// <summary>Overrides Application.persistentDataPath when set (the env var UNITY_PERSISTENT_DATA_PATH does too).</summary>
        public static string PersistentDataPath { get; set; }
        /// <summary>When true (set by Wait-style stepping), a coroutine waiting on a web request blocks until it completes.</summary>
        public static bool BlockOnRequests { get; set; }
        public static int FrameCount { get; private set; }

        /// <summary>Forget every object, coroutine and clock, for a test that boots the game again.</summary>
        public static void Reset()
        {
            roots.Clear(); behaviours.Clear(); coroutines.Clear(); pendingDestroy.Clear();
            quitRequested = HasQuit = false; FrameCount = 0;
            Time.Reset(); PlayerPrefs.Reload(); hovered = null; lastClick = null;
            Keyboard.current.Clear(); Mouse.current.Clear();
        }

        // ---- behaviours and messages ----

        static readonly Dictionary<Type, bool> inLoop = new();

        internal static void Attach(MonoBehaviour mb)
        {
            var t = mb.GetType();
            if (!inLoop.TryGetValue(t, out bool loop))
                inLoop[t] = loop = new[] { "Start", "Update", "LateUpdate", "OnApplicationQuit" }.Any(m => Find(t, m) != null);
            if (loop) behaviours.Add(mb);   // only these take part in the frame
            if (mb.go.activeInHierarchy) Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
            if (mb.enabled && !mb.destroyed && mb.go.activeInHierarchy) Send(mb, "OnEnable");
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            if (message == "OnEnable") { if (mb.live) return; mb.live = true; }   // paired, as Unity pairs them
            if (message == "OnDisable") { if (!mb.live) return; mb.live = false; }
            var m = Find(mb.GetType(), message);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static MethodInfo Find(Type type, string message)
        {
            var key = (type, message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            return m;
        }

        internal static IEnumerable<T> Live<T>() =>
            AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components).Where(c => !c.destroyed).OfType<T>();

        static IEnumerable<GameObject> AllObjects()
        {
            var stack = new Stack<Transform>(roots.AsEnumerable().Reverse());
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (t.destroyed) continue;
                yield return t.go;
                for (int i = t.kids.Count - 1; i >= 0; i--) stack.Push(t.kids[i]);
            }
        }

        // ---- activation ----

        internal static List<(GameObject go, bool was)> Snapshot(Transform t)
        {
            var list = new List<(GameObject, bool)>();
            void Walk(Transform x) { list.Add((x.go, x.go.activeInHierarchy)); foreach (var k in x.kids) Walk(k); }
            Walk(t);
            return list;
        }

        internal static void Notify(List<(GameObject go, bool was)> before)
        {
            foreach (var (go, was) in before)
            {
                bool now = go.activeInHierarchy;
                if (now == was) continue;
                foreach (var mb in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb.destroyed) continue;
                    if (now) Wake(mb);
                    else
                    {
                        if (mb.awoken && mb.enabled) Send(mb, "OnDisable");
                        foreach (var c in coroutines) if (c.owner == mb) c.stopped = true;  // Unity stops them with the object
                    }
                }
            }
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object o) { if (!o.doomed) { o.doomed = true; pendingDestroy.Add(o); } }

        /// <summary>
        /// No OnDestroy message is sent here, whereas Unity sends it to each awoken behaviour it
        /// destroys. Only OnDisable is sent.
        /// </summary>
        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is Transform t) o = t.go;
            if (o is GameObject g)
            {
                if (g.activeInHierarchy)
                    foreach (var mb in g.GetComponentsInChildren<MonoBehaviour>())
                        if (mb.awoken && mb.enabled) Send(mb, "OnDisable");
                foreach (var k in g.tr.kids.ToArray()) DestroyNow(k.go);
                foreach (var c in g.components.ToArray()) Kill(c);
                (g.tr.parentT != null ? g.tr.parentT.kids : roots).Remove(g.tr);
                g.destroyed = true;
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken && mb.enabled && mb.go.activeInHierarchy) Send(mb, "OnDisable");
                Kill(c);
                c.go.components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void Kill(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb) { behaviours.Remove(mb); StopAll(mb); }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            if (routine == null) { co.done = true; return co; }
            co.stack.Push(routine);
            coroutines.Add(co);
            Advance(co);   // runs at once up to its first yield, as Unity does
            return co;
        }

        internal static void StopAll(MonoBehaviour owner) { foreach (var c in coroutines) if (c.owner == owner) c.stopped = true; }

        static bool Ready(Coroutine co)
        {
            switch (co.waiting)
            {
                case WaitForSeconds: return Time.time >= co.until;
                case WaitForSecondsRealtime: return Time.unscaledTime >= co.until;
                case Coroutine inner: return inner.done || inner.stopped;
                case AsyncOperation op:
                    // Unity never blocks the frame on a request. With BlockOnRequests set, which
                    // Wait sets for its duration, this thread waits up to 30 s here, so the
                    // coroutine resumes in the same frame the reply arrives.
                    if (BlockOnRequests && !op.isDone) try { op.task.Wait(TimeSpan.FromSeconds(30)); } catch { }
                    return op.isDone;
                default: return true;
            }
        }

        static void Advance(Coroutine co)
        {
            while (!co.stopped && co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.stopped = true; break; }
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waiting = y;
                if (y is WaitForSeconds w) co.until = Time.time + w.s;
                else if (y is WaitForSecondsRealtime r) co.until = Time.unscaledTime + r.s;
                return;
            }
            co.done = true;
        }

        // ---- frames ----

        /// <summary>Runs one frame of dt seconds (unscaled): Start, Update, coroutines, LateUpdate, destroys.</summary>
        public static void Step(float dt)
        {
            if (HasQuit) return;
            Time.Advance(dt);
            FrameCount++;
            var live = behaviours.ToArray();
            foreach (var mb in live)
                if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; Send(mb, "Start"); }
            foreach (var mb in live)
                if (mb.started && mb.isActiveAndEnabled) Send(mb, "Update");
            foreach (var co in coroutines.ToArray())
                if (!co.stopped && !co.done && !co.owner.destroyed && Ready(co)) { co.waiting = null; Advance(co); }
            coroutines.RemoveAll(c => c.stopped || c.done || c.owner.destroyed);
            foreach (var mb in live)
                if (mb.started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            EndOfFrame();
        }

        static void EndOfFrame()
        {
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
            Keyboard.current.EndFrame(); Mouse.current.EndFrame();
            if (quitRequested && !HasQuit)
            {
                foreach (var mb in behaviours.ToArray()) if (!mb.destroyed) Send(mb, "OnApplicationQuit");
                PlayerPrefs.Save();
                HasQuit = true;
            }
        }

        internal static void RequestQuit() => quitRequested = true;

        /// <summary>Steps 1/60 s frames until `seconds` of unscaled time have run, without sleeping.</summary>
        public static void Wait(float seconds)
        {
            bool block = BlockOnRequests; BlockOnRequests = true;
            try { for (int n = Math.Max(1, (int)Math.Ceiling(seconds * 60 - 1e-3)); n > 0 && !HasQuit; n--) Step(1f / 60f); }
            finally { BlockOnRequests = block; }
        }

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] static method of the assembly; returns how many.</summary>
        public static int RunInitializers(Assembly asm)
        {
            // Methods are split into two groups: those marked AfterSceneLoad run last, and all
            // other load types share the first group in reflection order. Unity runs each load
            // type at its own stage.
            var found = asm.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                .OrderBy(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType == RuntimeInitializeLoadType.AfterSceneLoad ? 1 : 0).ToList();
            foreach (var m in found) m.Invoke(null, null);
            return found.Count;
        }

        // ---- the screen as text ----

        /// <summary>One on-screen element: something that shows text or takes pointer events.</summary>
        public sealed class Element { public int Number; public GameObject Object; public string Name, Text, Kind; }

        /// <summary>Active elements in hierarchy order: pointer handlers (with their first label), inputs and texts; rich-text tags stripped.</summary>
        public static List<Element> Elements()
        {
            var list = new List<Element>();
            var used = new HashSet<Text>();
            foreach (var g in AllObjects())
            {
                if (!g.activeInHierarchy) continue;
                var input = g.GetComponent<InputField>();
                var text = g.GetComponent<Text>();
                string kind = input != null ? "input" : g.GetComponents<IEventSystemHandler>().Any(h => h is not Behaviour b || b.enabled) ? "button" : null;
                string s;
                if (input != null) s = input.text;
                else if (kind != null)
                {
                    var label = g.GetComponentsInChildren<Text>().FirstOrDefault(t => !string.IsNullOrEmpty(t.text) && !used.Contains(t));
                    if (label != null) used.Add(label);
                    s = (label?.text ?? "") + (label != null && label.color.a < 0.5f ? " (dimmed)" : "");
                }
                else if (text != null && !used.Contains(text) && !string.IsNullOrWhiteSpace(text.text) && !(text.transform.parentT?.go.GetComponent<InputField>() != null)) { s = text.text; kind = "text"; }
                else continue;
                s = System.Text.RegularExpressions.Regex.Replace(s ?? "", "</?(color|size|b|i|material)(=[^>]*)?>", "");
                list.Add(new Element { Number = list.Count + 1, Object = g, Name = g.name, Text = s, Kind = kind });
            }
            return list;
        }

        public static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (var e in Elements())
                sb.Append(e.Number).Append(". [").Append(e.Kind).Append("] ").Append(e.Name)
                  .Append(e.Text.Length > 0 ? ": " + e.Text.Replace("\n", " / ") : "").Append('\n');
            return sb.ToString();
        }

        // ---- pointer events, as Unity's EventSystem sends them ----

        static GameObject hovered, lastClick;
        static int lastButton;
        static float lastClickTime;
        static int clickCount;

        static GameObject Handler<T>(GameObject g) where T : IEventSystemHandler
        {
            for (var t = g?.tr; t != null; t = t.parentT)
                if (t.go.activeInHierarchy && t.go.components.Any(c => c is T && !c.destroyed && (c is not Behaviour b || b.enabled))) return t.go;
            return null;
        }

        static bool Execute<T>(GameObject g, PointerEventData e, Action<T, PointerEventData> call) where T : IEventSystemHandler
        {
            var h = Handler<T>(g);
            if (h == null) return false;
            foreach (var c in h.components.OfType<T>().ToArray())
                try { call(c, e); } catch (Exception ex) { Debug.LogException(ex); }
            return true;
        }

        static PointerEventData Event(GameObject g, PointerEventData.InputButton b) =>
            new(EventSystem.current) { button = b, position = ScreenPosition(g), pointerEnter = hovered };

        /// <summary>Where an element sits on the 1920x1080 screen (bottom-left origin), roughly.</summary>
        public static Vector2 ScreenPosition(GameObject g) => g == null ? Vector2.zero : (Vector2)g.tr.position + new Vector2(Screen.width / 2f, Screen.height / 2f);

        public static void Hover(GameObject g)
        {
            if (g == hovered) return;
            var e = Event(g, PointerEventData.InputButton.Left);
            var common = hovered == null || g == null ? null : hovered.tr.parentT == null ? null : Common(hovered.tr, g.tr);
            for (var t = hovered?.tr; t != null && t != common; t = t.parentT)
                if (!t.destroyed) foreach (var c in t.go.components.OfType<IPointerExitHandler>().ToArray()) try { c.OnPointerExit(e); } catch (Exception ex) { Debug.LogException(ex); }
            hovered = g;
            Mouse.current.position.value = ScreenPosition(g);
            for (var t = g?.tr; t != null && t != common; t = t.parentT)
                foreach (var c in t.go.components.OfType<IPointerEnterHandler>().ToArray()) try { c.OnPointerEnter(e); } catch (Exception ex) { Debug.LogException(ex); }
        }

        static Transform Common(Transform a, Transform b)
        {
            for (var t = a; t != null; t = t.parentT) if (b.IsChildOf(t)) return t;
            return null;
        }

        /// <summary>A press and release on g with the given button (0 left, 1 right), as a person's click.</summary>
        public static void Click(GameObject g, int button = 0)
        {
            // Unity sends PointerClick only when the press and release land on the same object.
            // Here it always goes to the click handler found above g.
            Hover(g);
            var b = button == 1 ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left;
            if (button == 1) Mouse.current.rightButton.Press(); else Mouse.current.leftButton.Press();
            float now = Time.unscaledTime;
            clickCount = g == lastClick && button == lastButton && now - lastClickTime < 0.3f ? clickCount + 1 : 1;
            lastClick = g; lastButton = button; lastClickTime = now;
            var e = Event(g, b);
            e.clickCount = clickCount;
            Execute<IPointerDownHandler>(g, e, (h, d) => h.OnPointerDown(d));
            var clickTarget = Handler<IPointerClickHandler>(g);
            Execute<IPointerUpHandler>(g, e, (h, d) => h.OnPointerUp(d));
            if (clickTarget != null) Execute<IPointerClickHandler>(clickTarget, e, (h, d) => h.OnPointerClick(d));
        }

        /// <summary>Drags element g onto element target with the left button.</summary>
        public static void Drag(GameObject g, GameObject target)
        {
            // Unlike Unity, there is no drag threshold, no IDropHandler call on the target, and
            // delta stays zero. There are exactly four OnDrag calls, at 1/4, 1/2, 3/4 and all of
            // the way to the target.
            Hover(g);
            var e = Event(g, PointerEventData.InputButton.Left);
            Mouse.current.leftButton.Press();
            Execute<IPointerDownHandler>(g, e, (h, d) => h.OnPointerDown(d));
            var dragged = Handler<IDragHandler>(g) ?? Handler<IBeginDragHandler>(g);
            e.dragging = true;
            Execute<IBeginDragHandler>(g, e, (h, d) => h.OnBeginDrag(d));
            Vector2 from = e.position, to = ScreenPosition(target);
            for (int i = 1; i <= 4; i++)
            {
                e.position = Vector2.Lerp(from, to, i / 4f);
                if (dragged != null) Execute<IDragHandler>(dragged, e, (h, d) => h.OnDrag(d));
            }
            Hover(target);
            if (dragged != null) Execute<IEndDragHandler>(dragged, e, (h, d) => h.OnEndDrag(d));
            Execute<IPointerUpHandler>(g, e, (h, d) => h.OnPointerUp(d));
            Mouse.current.leftButton.isPressed = false;
        }
    }
}
