// Stand-in for Unity's player loop: lifecycle messages, frames, destroys and coroutines; plus the host driver StandIn.Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityEngine
{
    internal static class Loop
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly List<(Object obj, float time)> s_timedDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static float s_fixedAcc;

        internal static MethodInfo Method(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.ContainsGenericParameters)
                    .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            }
            s_methods[(type, name)] = m;
            return m;
        }

        internal static object Call(object target, string name, object arg)
        {
            MethodInfo m = Method(target.GetType(), name);
            if (m == null) return null;
            object[] args = m.GetParameters().Length == 0 ? null : new[] { arg };
            try
            {
                object r = m.Invoke(target, args);
                // In this stub an IEnumerator returned by Awake is started as a coroutine, and one
                // returned by OnTriggerEnter or OnTriggerExit is dropped; Unity does not run Awake
                // as a coroutine but does run trigger messages that way.
                if (r is IEnumerator e && target is MonoBehaviour mb && name != "StartCoroutine" && IsMessage(name)) mb.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
                return null;
            }
        }

        private static bool IsMessage(string name) => name == "Start" || name == "Awake" || name == "OnEnable";

        internal static IEnumerable<GameObject> Below(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            yield return go;
            foreach (Transform c in go.m_transform.m_children.ToArray())
            {
                foreach (GameObject g in Below(c.m_gameObject, includeInactive)) yield return g;
            }
        }

        internal static bool Matches(GameObject g, string path)
        {
            bool rooted = path.StartsWith("/");
            string[] parts = path.Trim('/').Split('/');
            Transform t = g.m_transform;
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                if (t == null || t.m_gameObject.name != parts[i]) return false;
                t = t.m_parent;
            }
            return !rooted || t == null;
        }

        internal static HashSet<GameObject> ActiveSet(GameObject root)
            => new HashSet<GameObject>(Below(root, false));

        internal static void ActivationChanged(GameObject root, HashSet<GameObject> before)
        {
            foreach (GameObject g in Below(root, true).ToArray())
            {
                bool was = before.Contains(g), now = g.activeInHierarchy;
                if (was == now) continue;
                foreach (Component c in g.m_components.ToArray())
                {
                    if (!Object.Alive(c)) continue;
                    if (now)
                    {
                        if (!c.m_awake) Wake(c);
                        else if (c is Behaviour b && b.m_enabled) Call(c, "OnEnable", null);
                    }
                    else if (c.m_awake)
                    {
                        if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                        if (c is Behaviour b && b.m_enabled) Call(c, "OnDisable", null);
                    }
                }
            }
        }

        internal static void Wake(Component c)
        {
            c.m_awake = true;
            Call(c, "Awake", null);
            if (c is Behaviour b && b.m_enabled && Object.Alive(c) && c.m_gameObject.activeInHierarchy) Call(c, "OnEnable", null);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.m_awake || b.m_gameObject == null || !b.m_gameObject.activeInHierarchy) return;
            Call(b, b.m_enabled ? "OnEnable" : "OnDisable", null);
        }

        internal static Transform ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.m_transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_gameObject = go;
            t.m_awake = true;
            t.m_localPosition = old.m_localPosition;
            t.m_localRotation = old.m_localRotation;
            t.m_localScale = old.m_localScale;
            t.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            foreach (Transform c in old.m_children)
            {
                c.m_parent = t;
                t.m_children.Add(c);
            }
            go.m_components[go.m_components.IndexOf(old)] = t;
            go.m_transform = t;
            old.m_destroyed = true;
            return t;
        }

        internal static void DestroyLater(Object obj, float t)
        {
            if ((object)obj != null) s_timedDestroy.Add((obj, Time.time + t));
        }

        internal static void Destroy(Object obj, bool immediate)
        {
            if (!Object.Alive(obj)) return;
            if (!immediate)
            {
                if (!s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
                return;
            }
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy)
                {
                    var before = ActiveSet(go);
                    go.m_activeSelf = false;
                    ActivationChanged(go, before);
                }
                go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                go.m_transform.m_parent = null;
                Kill(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted.");
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.m_enabled && c.m_awake && c.m_gameObject.activeInHierarchy) Call(c, "OnDisable", null);
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c.m_awake) Call(c, "OnDestroy", null);
                c.m_gameObject.m_components.Remove(c);
                c.m_destroyed = true;
            }
            else
            {
                if (obj is ScriptableObject) Call(obj, "OnDestroy", null);
                obj.m_destroyed = true;
                Object.s_assets.Remove(obj);
            }
        }

        private static void Kill(GameObject go)
        {
            foreach (Transform child in go.m_transform.m_children.ToArray()) Kill(child.m_gameObject);
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c.m_awake && !(c is Transform)) Call(c, "OnDestroy", null);
                c.m_destroyed = true;
            }
            go.m_destroyed = true;
            s_objects.Remove(go);
        }

        private static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject g in s_objects.ToArray())
            {
                if (!g.activeInHierarchy) continue;
                foreach (Component c in g.m_components)
                {
                    if (c is MonoBehaviour mb && mb.m_enabled && mb.m_awake) list.Add(mb);
                }
            }
            return list;
        }

        private static void Each(string message)
        {
            foreach (MonoBehaviour mb in Live())
            {
                if (mb.isActiveAndEnabled && Object.Alive(mb)) Call(mb, message, null);
            }
        }

        internal static void Frame(float dt)
        {
            Time.Advance(dt);
            Input.NextFrame();
            foreach (MonoBehaviour mb in Live())
            {
                if (!mb.m_started && mb.isActiveAndEnabled)
                {
                    mb.m_started = true;
                    Call(mb, "Start", null);
                }
            }
            Each("Update");
            foreach (GameObject g in s_objects.ToArray())
            {
                if (!g.activeInHierarchy) continue;
                foreach (MonoBehaviour mb in g.m_components.OfType<MonoBehaviour>().ToArray())
                {
                    RunInvokes(mb);
                    foreach (Coroutine co in mb.m_coroutines.ToArray())
                    {
                        if (!co.done && co.Ready()) co.Step();
                    }
                }
            }
            s_fixedAcc += Time.deltaTime;
            float step = Time.fixedDeltaTime;
            // In this stub the FixedUpdate steps and the trigger checks run here, after Update,
            // invokes and coroutines. Unity runs its fixed steps before Update in each frame.
            while (step > 0f && s_fixedAcc >= step)
            {
                s_fixedAcc -= step;
                Time.inFixed = true;
                Each("FixedUpdate");
                Triggers();
                Time.inFixed = false;
            }
            Each("LateUpdate");
            foreach (var td in s_timedDestroy.ToArray())
            {
                if (td.time <= Time.time)
                {
                    s_timedDestroy.Remove(td);
                    s_pendingDestroy.Add(td.obj);
                }
            }
            // Destroys asked for in an OnDestroy run in the same pass, as Unity does.
            for (int i = 0; i < s_pendingDestroy.Count; i++) Destroy(s_pendingDestroy[i], true);
            s_pendingDestroy.Clear();
        }

        private static HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();

        // Trigger messages (no simulation): a trigger and a collider with a Rigidbody touch when the trigger's
        // point nearest the other's centre lies within the other.
        private static void Triggers()
        {
            List<Collider> all = Object.FindAll<Collider>(false).Where(c => c.Live).ToList();
            var now = new HashSet<(Collider, Collider)>();
            // In this stub only a trigger and a non-trigger are paired, and only when the
            // non-trigger has the Rigidbody. Unity also pairs two triggers and accepts a Rigidbody
            // on either side. Only enter and exit are sent here; Unity also sends OnTriggerStay on
            // each fixed step while a pair keeps touching.
            foreach (Collider t in all.Where(c => c.isTrigger))
                foreach (Collider o in all.Where(c => !c.isTrigger && c.attachedRigidbody && c.gameObject != t.gameObject))
                {
                    Vector3 p = t.ClosestPoint(o.bounds.center);
                    if ((o.ClosestPoint(p) - p).sqrMagnitude < 1E-6f) now.Add((t, o));
                }
            foreach (var pair in now.Except(s_touching)) Touch(pair, "OnTriggerEnter");
            foreach (var pair in s_touching.Except(now)) Touch(pair, "OnTriggerExit");
            s_touching = now;
        }

        private static void Touch((Collider t, Collider o) pair, string message)
        {
            foreach ((Collider self, Collider other) in new[] { pair, (pair.o, pair.t) })
                if (Object.Alive(self) && Object.Alive(other))
                    foreach (MonoBehaviour mb in self.gameObject.m_components.OfType<MonoBehaviour>().ToArray())
                        if (mb.isActiveAndEnabled) Call(mb, message, other);
        }

        private static void RunInvokes(MonoBehaviour mb)
        {
            for (int i = 0; i < mb.m_invokes.Count; i++)
            {
                var inv = mb.m_invokes[i];
                if (inv.time > Time.time) continue;
                if (inv.repeat > 0f) mb.m_invokes[i] = (inv.method, inv.time + inv.repeat, inv.repeat);
                else mb.m_invokes.RemoveAt(i--);
                Call(mb, inv.method, null);
                if (!Object.Alive(mb)) return;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private float m_resumeAt;
        private int m_frame;
        private Coroutine m_waitFor;
        private AsyncOperation m_async;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            Root = routine;
            if (routine != null) m_stack.Push(routine);
        }

        internal IEnumerator Root { get; }

        internal bool Ready()
            => Time.frameCount > m_frame && Time.time >= m_resumeAt && (m_waitFor == null || m_waitFor.done) && (m_async == null || m_async.isDone);

        internal void Step()
        {
            m_waitFor = null;
            m_async = null;
            m_resumeAt = 0f;
            m_frame = Time.frameCount;
            while (!done)
            {
                if (m_stack.Count == 0)
                {
                    done = true;
                    m_owner.m_coroutines.Remove(this);
                    return;
                }
                IEnumerator top = m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    m_owner.m_coroutines.Remove(this);
                    return;
                }
                if (done) return;
                if (!moved)
                {
                    m_stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        m_resumeAt = Time.time + w.m_Seconds;
                        return;
                    case Coroutine c:
                        m_waitFor = c;
                        return;
                    case AsyncOperation a:
                        m_async = a;
                        return;
                    case IEnumerator e:
                        m_stack.Push(e);
                        continue;
                    // In this stub any other yielded value, including null and WaitForFixedUpdate,
                    // resumes on the next frame after Update. Unity resumes a WaitForFixedUpdate
                    // after the next fixed step.
                    default:
                        return;
                }
            }
        }
    }
}

namespace StandIn
{
    public static class Engine
    {
        public static void Frame(float deltaTime) => Loop.Frame(deltaTime);
        public static void Hold(params KeyCode[] keys) => Input.Hold(keys);
        public static void Click(UnityEngine.UI.Button b) => b.Press();
        // What the pointer's press selects: a button or field, or nothing (the selected field is then left).
        public static void Select(Component target) => UnityEngine.UI.Selectable.Select(target as UnityEngine.UI.Selectable);
        // A character typed on the keyboard, taken on the next frame.
        public static void Type(char c) => Input.Type(c);
        // The mouse moved right and up, taken on the next frame.
        public static void MoveMouse(float x, float y) => Input.Move(new Vector2(x, y));
    }
}
