// Stands in for Unity's player loop: one call runs one frame (fixed steps, Update, coroutines, LateUpdate,
// OnGUI, then the destroys that are due). Messages are found by reflection, public or private.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class EngineLoop
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// The messages a component type answers, its execution order, and whether it has per-frame work.
    private sealed class Script
    {
        public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;
        public int Order;
        public bool Ticks;
    }

    private sealed class Delayed
    {
        public MonoBehaviour Owner;
        public MethodInfo Method;
        public double At;
    }

    private static readonly Dictionary<Type, Script> scripts = new Dictionary<Type, Script>();
    private static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
    private static readonly Dictionary<(Type, string, int), MethodInfo> named = new Dictionary<(Type, string, int), MethodInfo>();
    private static readonly List<GameObject> objects = new List<GameObject>();
    private static readonly List<Component> ticking = new List<Component>();
    private static readonly List<Coroutine> routines = new List<Coroutine>();
    private static readonly List<Delayed> invokes = new List<Delayed>();
    private static readonly List<(Object Target, double At)> doomed = new List<(Object, double)>();
    private static int fixedSteps;

    /// Advances one frame of Time.captureDeltaTime (scaled by Time.timeScale).
    public static void RunFrame()
    {
        Time.EngineBeginFrame();
        Input.EngineBeginFrame();
        RunStarts();
        while (Time.EngineFixedDue())
        {
            fixedSteps++;
            foreach (Component c in ticking.ToArray())
            {
                if (c.engineOn && ScriptOf(c).FixedUpdate != null) Send(c, ScriptOf(c).FixedUpdate);
            }
            foreach (Component c in ticking.ToArray())
            {
                if (c.engineActive && !c.engineDestroyed) Guard(() => c.EngineFixedStep(Time.fixedDeltaTime));
            }
            Resume(true);
        }
        Time.EngineEndFixed();
        RunStarts();
        Component[] now = ticking.ToArray();
        foreach (Component c in now)
        {
            if (c.engineOn && ScriptOf(c).Update != null) Send(c, ScriptOf(c).Update);
        }
        foreach (Component c in now)
        {
            if (c.engineActive && !c.engineDestroyed) Guard(() => c.EngineUpdate(Time.deltaTime));
        }
        RunInvokes();
        Resume(false);
        foreach (Component c in ticking.ToArray())
        {
            if (c.engineOn && ScriptOf(c).LateUpdate != null) Send(c, ScriptOf(c).LateUpdate);
        }
        foreach (Component c in ticking.ToArray())
        {
            if (c.engineOn && ScriptOf(c).OnGUI != null) Send(c, ScriptOf(c).OnGUI);
        }
        for (int i = 0; i < doomed.Count;)
        {
            if (doomed[i].At <= Time.EngineTime)
            {
                Object target = doomed[i].Target;
                doomed.RemoveAt(i);
                DestroyNow(target);
            }
            else
            {
                i++;
            }
        }
        objects.RemoveAll(g => g.engineDestroyed);
        ticking.RemoveAll(c => c.engineDestroyed);
        routines.RemoveAll(r => r.done);
    }

    public static void RunFrames(int n)
    {
        for (int i = 0; i < n; i++) RunFrame();
    }

    /// Destroys every object (running OnDisable and OnDestroy) and resets Time, Input, the log and GUI.Drawn.
    public static void Reset()
    {
        foreach (GameObject go in objects.ToArray())
        {
            if (go.transform.parentTransform == null) DestroyNow(go);
        }
        objects.Clear();
        ticking.Clear();
        routines.Clear();
        invokes.Clear();
        doomed.Clear();
        fixedSteps = 0;
        Time.EngineReset();
        Input.EngineReset();
        Debug.Logged.Clear();
        GUI.Drawn.Clear();
        GUI.color = Color.white;
    }

    /// Loads a new scene: every root object not kept by DontDestroyOnLoad is destroyed at once.
    public static void LoadScene()
    {
        // Unity's SceneManager.LoadScene finishes in the next frame; here the old roots are
        // destroyed within the call, and no new scene content is added.
        foreach (GameObject go in objects.ToArray())
        {
            if (go.transform.parentTransform == null && !go.kept && !go.engineDestroyed) DestroyNow(go);
        }
        objects.RemoveAll(g => g.engineDestroyed);
        ticking.RemoveAll(c => c.engineDestroyed);
    }

    internal static void Track(GameObject go) => objects.Add(go);

    /// Gives a new component its place in the frame order: by [DefaultExecutionOrder], then by creation.
    internal static void Register(Component c)
    {
        Script s = ScriptOf(c);
        if (!s.Ticks) return;
        int lo = 0, hi = ticking.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // Scripts of equal order run here in the order they were created, an order Unity does
            // not promise for the same message on different objects.
            if (ScriptOf(ticking[mid]).Order <= s.Order) lo = mid + 1;
            else hi = mid;
        }
        ticking.Insert(lo, c);
    }

    /// Brings the component's messages in line with its state: Awake once the GameObject is first active
    /// in the hierarchy, OnEnable and OnDisable as it turns on and off.
    internal static void Refresh(Component c)
    {
        if (c.engineDestroyed || c.engineGameObject == null) return;
        bool active = c.engineGameObject.activeInHierarchy;
        c.engineActive = active;
        Script s = ScriptOf(c);
        if (active && !c.engineAwoken)
        {
            c.engineAwoken = true;
            if (s.Awake != null) Send(c, s.Awake);
            if (c.engineDestroyed) return;
            active = c.engineGameObject.activeInHierarchy;
        }
        if (!active && c is MonoBehaviour mb) StopRoutines(mb);
        bool on = active && (!(c is Behaviour b) || b.enabled);
        if (on == c.engineOn) return;
        c.engineOn = on;
        MethodInfo m = on ? s.OnEnable : s.OnDisable;
        if (m != null) Send(c, m);
    }

    /// Refreshes every component below the GameObject, after it was switched on or off, moved or made.
    internal static void Activate(GameObject go)
    {
        if (go.engineDestroyed) return;
        foreach (Component c in go.components.ToArray()) Refresh(c);
        foreach (Transform child in go.transform.children.ToArray()) Activate(child.gameObject);
    }

    internal static void DestroyLater(Object target, float t) => doomed.Add((target, Time.EngineTime + t));

    internal static void DestroyNow(Object target)
    {
        if (target.engineDestroyed) return;
        if (target is GameObject go)
        {
            var all = new List<GameObject>();
            Gather(go.transform, all);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components.ToArray()) TurnOff(c);
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components.ToArray()) Finish(c);
                g.engineDestroyed = true;
            }
            go.transform.EngineAttach(null);
        }
        else if (target is Component c)
        {
            // A Transform is skipped silently here, whereas Unity refuses with a logged error that
            // points to destroying the GameObject instead.
            if (c is Transform) return;
            TurnOff(c);
            Finish(c);
            c.engineGameObject.components.Remove(c);
        }
        else
        {
            target.engineDestroyed = true;
        }
    }

    private static void Gather(Transform t, List<GameObject> into)
    {
        into.Add(t.gameObject);
        foreach (Transform child in t.children) Gather(child, into);
    }

    private static void TurnOff(Component c)
    {
        if (!c.engineOn) return;
        c.engineOn = false;
        if (ScriptOf(c).OnDisable != null) Send(c, ScriptOf(c).OnDisable);
    }

    private static void Finish(Component c)
    {
        if (c.engineDestroyed) return;
        if (c.engineAwoken && ScriptOf(c).OnDestroy != null) Send(c, ScriptOf(c).OnDestroy);
        c.engineDestroyed = true;
        c.engineActive = false;
        if (c is MonoBehaviour mb) StopRoutines(mb);
    }

    /// Live objects of that type (GameObjects or components) on GameObjects active in the hierarchy.
    internal static List<T> Find<T>() where T : Object
    {
        var found = new List<T>();
        foreach (GameObject go in objects)
        {
            if (go.engineDestroyed || !go.activeInHierarchy) continue;
            if (go is T g) found.Add(g);
            foreach (Component c in go.components)
            {
                if (c is T t) found.Add(t);
            }
        }
        return found;
    }

    /// The instance fields a component type adds to Component (its own and its bases').
    internal static FieldInfo[] Fields(Type type)
    {
        if (fields.TryGetValue(type, out FieldInfo[] known)) return known;
        var list = new List<FieldInfo>();
        for (Type t = type; t != typeof(Component); t = t.BaseType) list.AddRange(t.GetFields(Members));
        return fields[type] = list.ToArray();
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (!owner.engineGameObject.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
            return null;
        }
        var co = new Coroutine(owner, routine);
        routines.Add(co);
        Step(co);
        return co;
    }

    internal static void Invoke(MonoBehaviour owner, string methodName, float time)
    {
        MethodInfo m = Method(owner.GetType(), methodName);
        if (m == null) Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + methodName + " couldn't be called.");
        else invokes.Add(new Delayed { Owner = owner, Method = m, At = Time.EngineTime + time });
    }

    private static void RunInvokes()
    {
        foreach (Delayed d in invokes.ToArray())
        {
            if (d.At > Time.EngineTime) continue;
            invokes.Remove(d);
            if (!d.Owner.engineDestroyed) Send(d.Owner, d.Method);
        }
    }

    /// Runs the coroutine until it yields something to wait for, or ends. A yielded IEnumerator runs
    /// inside it to its end first.
    private static void Step(Coroutine co)
    {
        while (true)
        {
            IEnumerator top = co.stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                co.done = true;
                return;
            }
            if (!more)
            {
                co.stack.Pop();
                if (co.stack.Count > 0) continue;
                co.done = true;
                return;
            }
            object current = top.Current;
            if (current is IEnumerator nested)
            {
                co.stack.Push(nested);
                continue;
            }
            co.wait = current;
            co.frame = Time.frameCount;
            co.step = fixedSteps;
            if (current is WaitForSeconds w) co.until = Time.EngineTime + w.seconds;
            return;
        }
    }

    /// Resumes the coroutines whose wait is over: WaitForFixedUpdate after a fixed step, the others
    /// (null: the next frame; WaitForSeconds: game time; a Coroutine: its end) after Update.
    private static void Resume(bool afterFixedStep)
    {
        foreach (Coroutine co in routines.ToArray())
        {
            if (co.done) continue;
            if (co.owner.engineDestroyed)
            {
                co.done = true;
                continue;
            }
            bool ready;
            if (co.wait is WaitForFixedUpdate) ready = afterFixedStep && co.step < fixedSteps;
            else if (afterFixedStep || co.frame >= Time.frameCount) ready = false;
            else if (co.wait is WaitForSeconds) ready = Time.EngineTime + 1e-6 >= co.until;
            else if (co.wait is Coroutine other) ready = other.done;
            else ready = true;
            if (ready) Step(co);
        }
    }

    private static void StopRoutines(MonoBehaviour owner)
    {
        foreach (Coroutine co in routines)
        {
            if (co.owner == (object)owner) co.done = true;
        }
    }

    private static void RunStarts()
    {
        foreach (Component c in ticking.ToArray())
        {
            if (!c.engineOn || c.engineStarted) continue;
            c.engineStarted = true;
            if (ScriptOf(c).Start != null) Send(c, ScriptOf(c).Start);
        }
    }

    /// Whether a script on the GameObject answers the message that takes one argument.
    internal static bool Answers(GameObject go, string name) =>
        go.components.Exists(c => c is MonoBehaviour && Method(c.GetType(), name, 1) != null);

    /// Sends the message with its one argument to each script on the GameObject that answers it.
    internal static void SendMessage(GameObject go, string name, object argument)
    {
        // Only one-argument methods are called here; Unity also calls a receiver that has no
        // parameters and, by default, logs an error when no script answers.
        foreach (Component c in go.components.ToArray())
        {
            MethodInfo m = c is MonoBehaviour && !c.engineDestroyed ? Method(c.GetType(), name, 1) : null;
            if (m != null) Send(c, m, argument);
        }
    }

    private static void Send(Component c, MethodInfo m, params object[] arguments)
    {
        try
        {
            m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private static void Guard(Action hook)
    {
        try
        {
            hook();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private static Script ScriptOf(Component c)
    {
        Type type = c.GetType();
        if (scripts.TryGetValue(type, out Script s)) return s;
        s = new Script
        {
            Awake = Method(type, "Awake"),
            OnEnable = Method(type, "OnEnable"),
            Start = Method(type, "Start"),
            FixedUpdate = Method(type, "FixedUpdate"),
            Update = Method(type, "Update"),
            LateUpdate = Method(type, "LateUpdate"),
            OnGUI = Method(type, "OnGUI"),
            OnDisable = Method(type, "OnDisable"),
            OnDestroy = Method(type, "OnDestroy"),
            Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
        };
        const BindingFlags hooks = BindingFlags.Instance | BindingFlags.NonPublic;
        s.Ticks = s.Start != null || s.FixedUpdate != null || s.Update != null || s.LateUpdate != null || s.OnGUI != null
            || type.GetMethod("EngineFixedStep", hooks).DeclaringType != typeof(Component)
            || type.GetMethod("EngineUpdate", hooks).DeclaringType != typeof(Component);
        return scripts[type] = s;
    }

    /// The most derived instance method of that name below Component, taking that many arguments.
    private static MethodInfo Method(Type type, string name, int arguments = 0)
    {
        if (named.TryGetValue((type, name, arguments), out MethodInfo known)) return known;
        MethodInfo found = null;
        for (Type t = type; found == null && t != typeof(Component) && t != null; t = t.BaseType)
        {
            foreach (MethodInfo m in t.GetMethods(Members))
            {
                if (m.Name == name && m.GetParameters().Length == arguments) found = m;
            }
        }
        return named[(type, name, arguments)] = found;
    }
}
