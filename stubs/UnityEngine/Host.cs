// Stand-in for the Unity engine (UnityEngine), written for this project: only the members the scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

// The player loop and the world, driven by the host program (example/) and the tests.
public static class EngineHost
{
    static readonly Dictionary<string, Action> _scenes = new();
    internal static readonly List<GameObject> _objects = new();
    internal static readonly List<Component> _components = new();
    static readonly List<Object> _destroys = new();
    static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> _loads = new();
    static readonly List<Coroutine> _coroutines = new();
    static readonly List<(MonoBehaviour target, string method, float at)> _invokes = new();
    static readonly Dictionary<(Type, string, int), MethodInfo> _methods = new();
    static readonly Dictionary<Type, int> _order = new();
    static int _frame;
    internal static string _activeScene = "";

    public static void RegisterScene(string name, Action build) => _scenes[name] = build;

    public static void LoadScene(string name)
    {
        if (Known(name)) Load(name, LoadSceneMode.Single);
    }

    public static void SetKey(KeyCode key, bool down) => Input.Set(key, down);

    public static GameObject CreatePrefab(string name) => new GameObject(name) { _template = true };

    public static IReadOnlyList<GameObject> Roots =>
        _objects.FindAll(g => !g._destroyed && g._transform._parent is null && !g._template);

    public static void Frame(float deltaTime)
    {
        _frame++;
        Time.time += deltaTime;
        Time.deltaTime = deltaTime;
        Input.NextFrame();
        foreach (var mb in Behaviours()) if (mb._on && !mb._started) { mb._started = true; Send(mb, "Start"); }
        // FixedUpdate runs exactly once per frame with the frame's delta time, unlike Unity, which
        // runs it zero or more times per frame at a fixed time step.
        foreach (var mb in Behaviours()) if (mb._on && mb._started) Send(mb, "FixedUpdate");
        Physics.Triggers();
        foreach (var mb in Behaviours()) if (mb._on && mb._started) Send(mb, "Update");

        foreach (var c in _coroutines.ToArray())
            if (!c._done && c._frame < _frame && Time.time >= c._wakeAt) Step(c);
        _coroutines.RemoveAll(c => c._done);

        var due = _invokes.FindAll(i => Time.time >= i.at);
        _invokes.RemoveAll(i => Time.time >= i.at);
        foreach (var (mb, method, _) in due)
        {
            if (!mb) continue;
            var m = Find(mb.GetType(), method, 0);
            if (m == null) Debug.LogError($"Trying to Invoke method: {mb.GetType().Name}.{method} couldn't be called.");
            else Call(mb, m, null);
        }

        FlushDestroys();
        while (_loads.Count > 0)
        {
            var (name, mode, op) = _loads[0];
            _loads.RemoveAt(0);
            Load(name, mode);
            op.isDone = true;
        }
    }

    // Templates (prefabs) are assets, not part of the world: they stay.
    public static void Reset()
    {
        foreach (var go in Roots) DestroyNow(go);
        _destroys.Clear();
        _loads.Clear();
        _coroutines.Clear();
        _invokes.Clear();
        Physics._touching.Clear();
        Input.Clear();
        _activeScene = "";
    }

    static bool Known(string name)
    {
        if (name != null && _scenes.ContainsKey(name)) return true;
        Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
        return false;
    }

    static void Load(string name, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Single)
        {
            foreach (var root in Roots) if (!root._keep) DestroyNow(root);
            _activeScene = name;
        }
        try { _scenes[name](); }
        catch (Exception e) { Debug.LogError(e.ToString()); }
    }

    internal static AsyncOperation RequestLoad(string name, LoadSceneMode mode)
    {
        if (!Known(name)) return null;
        var op = new AsyncOperation();
        _loads.Add((name, mode, op));
        return op;
    }

    static List<MonoBehaviour> Behaviours() =>
        _components.OfType<MonoBehaviour>().OrderBy(Order).ToList();

    static int Order(MonoBehaviour mb)
    {
        var t = mb.GetType();
        if (!_order.TryGetValue(t, out int order))
            _order[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
        return order;
    }

    // Components of live active objects, in creation order (for Find*).
    internal static IEnumerable<Component> Found() =>
        _components.Where(c => !c._destroyed && c._gameObject.Running).ToList();

    // Messages are found by name whatever their access, inherited ones included.
    static MethodInfo Find(Type type, string name, int argCount)
    {
        if (_methods.TryGetValue((type, name, argCount), out var found)) return found;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var t = type; t != null && found == null; t = t.BaseType)
            found = t.GetMethods(flags).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argCount);
        return _methods[(type, name, argCount)] = found;
    }

    static void Call(object target, MethodInfo method, object[] args)
    {
        try { method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null); }
        catch (Exception e) { Debug.LogError(e.ToString()); }
    }

    internal static void Send(Object target, string message, object arg = null)
    {
        var m = Find(target.GetType(), message, arg == null ? 0 : 1);
        // The return value is dropped, so a Start written as an IEnumerator never gets past its
        // first line, unlike Unity, which runs such a Start as a coroutine.
        if (m != null) Call(target, m, arg == null ? null : new[] { arg });
    }

    internal static void SendAll(GameObject go, string message, object arg)
    {
        foreach (var c in go._components.ToArray())
            if (c is MonoBehaviour mb && mb._awake && !mb._destroyed) Send(mb, message, arg);
    }

    internal static void Wake(MonoBehaviour mb)
    {
        if (!mb._awake) { mb._awake = true; Send(mb, "Awake"); }
        if (mb._enabled && !mb._on && !mb._destroyed && mb._gameObject.Running) { mb._on = true; Send(mb, "OnEnable"); }
    }

    internal static void Disable(MonoBehaviour mb)
    {
        if (!mb._on) return;
        mb._on = false;
        Send(mb, "OnDisable");
    }

    internal static void ActiveChanged(GameObject go, bool was)
    {
        bool now = go.Running;
        if (now && !was) Activate(go);
        else if (was && !now) Deactivate(go);
    }

    static void Activate(GameObject go)
    {
        foreach (var c in go._components.ToArray())
        {
            if (!go.Running) return;
            if (c is MonoBehaviour mb && !mb._destroyed) Wake(mb);
        }
        foreach (var t in go._transform._children.ToArray())
            if (t._gameObject.Running) Activate(t._gameObject);
    }

    static void Deactivate(GameObject go)
    {
        foreach (var c in go._components.ToArray())
            if (c is MonoBehaviour mb) { StopCoroutines(mb); Disable(mb); }
        foreach (var t in go._transform._children.ToArray())
            if (t._gameObject._activeSelf) Deactivate(t._gameObject);
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (!owner._gameObject.Running)
        {
            Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
            return null;
        }
        var c = new Coroutine { _routine = routine, _owner = owner };
        _coroutines.Add(c);
        Step(c);
        return c;
    }

    static void Step(Coroutine c)
    {
        c._frame = _frame;
        try
        {
            if (!c._routine.MoveNext()) { c._done = true; return; }
            // Any yielded value other than WaitForSeconds waits one frame, including a nested
            // coroutine or enumerator, unlike Unity, which waits until such a nested routine has
            // finished.
            c._wakeAt = c._routine.Current is WaitForSeconds w ? Time.time + w._seconds : 0f;
        }
        catch (Exception e) { c._done = true; Debug.LogError(e.ToString()); }
    }

    static void StopCoroutines(MonoBehaviour mb)
    {
        foreach (var c in _coroutines) if (ReferenceEquals(c._owner, mb)) c._done = true;
    }

    internal static void QueueInvoke(MonoBehaviour mb, string method, float delay) => _invokes.Add((mb, method, Time.time + delay));

    internal static void QueueDestroy(Object obj)
    {
        if (obj && !_destroys.Contains(obj)) _destroys.Add(obj);
    }

    static void FlushDestroys()
    {
        while (_destroys.Count > 0)
        {
            var batch = _destroys.ToArray();
            _destroys.Clear();
            foreach (var o in batch) DestroyNow(o);
        }
    }

    // OnDisable, then OnDestroy; the object counts as destroyed only after its OnDestroy ran.
    static void DestroyNow(Object obj)
    {
        // Destroying a Transform is silently ignored here, unlike Unity, which logs an error
        // saying to destroy the GameObject instead.
        if (obj._destroyed || obj is Transform) return;
        if (obj is GameObject go)
        {
            var tree = go.GetComponentsInChildren<Transform>(true);
            if (go.Running) Deactivate(go);
            foreach (var t in tree)
                foreach (var c in t._gameObject._components.ToArray())
                    if (c is MonoBehaviour mb) { StopCoroutines(mb); if (mb._awake) Send(mb, "OnDestroy"); }
            go._transform._parent?._children.Remove(go._transform);
            foreach (var t in tree)
            {
                t._gameObject._destroyed = true;
                foreach (var c in t._gameObject._components) c._destroyed = true;
            }
            _objects.RemoveAll(g => g._destroyed);
            _components.RemoveAll(c => c._destroyed);
        }
        else if (obj is Component component)
        {
            if (component is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                Disable(mb);
                if (mb._awake) Send(mb, "OnDestroy");
            }
            component._gameObject._components.Remove(component);
            _components.Remove(component);
            component._destroyed = true;
        }
        else obj._destroyed = true;
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
}

public enum KeyCode
{
    None = 0, Return = 13, Escape = 27, C = 99, E = 101, Q = 113, Z = 122, KeypadEnter = 271, Mouse0 = 323,
}

public static class Input
{
    static readonly HashSet<KeyCode> _held = new(), _pressed = new(), _down = new();

    public static bool GetKey(KeyCode key) => _held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
    public static Vector2 mouseScrollDelta => default; // no mouse wheel here

    internal static void Set(KeyCode key, bool down)
    {
        if (!down) _held.Remove(key);
        else if (_held.Add(key)) _pressed.Add(key);
    }

    internal static void NextFrame()
    {
        _down.Clear();
        _down.UnionWith(_pressed);
        _pressed.Clear();
    }

    internal static void Clear() { _held.Clear(); _pressed.Clear(); _down.Clear(); }
}

public static class Debug
{
    /// <summary>
    /// Writes only to standard output, unlike Unity, which sends messages to its Console window and
    /// log file with a stack trace.
    /// </summary>
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.WriteLine("Error: " + message);
}

public static class Application
{
    /// <summary>
    /// A fixed value, unlike Unity, which returns the version set in the project's player settings.
    /// </summary>
    public static string version => "1.0";
}
