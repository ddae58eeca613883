// Stand-in for the Unity engine (UnityEngine), written for this project: only the members the scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public class Object
{
    internal string _name = "";
    internal bool _destroyed;

    public string name
    {
        get => this is Component c ? c._gameObject._name : _name;
        set { if (this is Component c) c._gameObject._name = value; else _name = value; }
    }

    // Unity's null rule: a destroyed object compares equal to null and is false as a bool.
    static bool Alive(Object o) => o is not null && !o._destroyed;
    public static implicit operator bool(Object exists) => Alive(exists);
    public static bool operator ==(Object x, Object y) => ReferenceEquals(x, y) || (!Alive(x) && !Alive(y));
    public static bool operator !=(Object x, Object y) => !(x == y);
    public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && _destroyed);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Cloner.Clone(original, null, (position, rotation));

    public static void Destroy(Object obj) => EngineHost.QueueDestroy(obj);

    /// <summary>
    /// Unity only honours DontDestroyOnLoad on a root GameObject or a component on one, and warns
    /// otherwise; this stub instead marks the root of whatever hierarchy the target sits in.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?._gameObject;
        if (go is not null) go.Root._keep = true;
    }

    public static T FindFirstObjectByType<T>() where T : class => EngineHost.Found().OfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : class => EngineHost.Found().OfType<T>().ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new();
    internal readonly Transform _transform;
    internal bool _activeSelf = true, _template, _keep;

    /// <summary>
    /// Layer and tag are plain fields that keep any int and any string, whereas Unity rejects
    /// layers outside 0 to 31 and throws when a tag that is not defined is assigned.
    /// </summary>
    public int layer;
    public string tag = "Untagged";

    public GameObject(string name = "New Game Object")
    {
        _name = name;
        _transform = new Transform();
        Attach(_transform);
        EngineHost._objects.Add(this);
    }

    public Transform transform => _transform;
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && (_transform._parent is null || _transform._parent._gameObject.activeInHierarchy);
    internal GameObject Root => _transform._parent is null ? this : _transform._parent._gameObject.Root;
    // Live, active and not part of a template: the state in which it gets messages.
    internal bool Running => !_destroyed && activeInHierarchy && !Root._template;

    internal void Attach(Component c)
    {
        c._gameObject = this;
        _components.Add(c);
        EngineHost._components.Add(c);
    }

    public T AddComponent<T>() where T : Component
    {
        var c = (T)Activator.CreateInstance(typeof(T), true);
        Attach(c);
        if (Running && c is MonoBehaviour mb) EngineHost.Wake(mb);
        return c;
    }

    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        bool was = Running;
        _activeSelf = value;
        EngineHost.ActiveChanged(this, was);
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        GetComponentsInChildren(includeInactive, list);
        return list.ToArray();
    }

    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
    {
        results.Clear();
        Collect(this, includeInactive, results);
    }

    static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        results.AddRange(go._components.OfType<T>());
        foreach (var child in go._transform._children) Collect(child._gameObject, includeInactive, results);
    }
}

public class Component : Object
{
    internal GameObject _gameObject;

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject._transform;
    public bool CompareTag(string tag) => _gameObject.tag == tag;
    public T GetComponent<T>() => _gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInChildren(includeInactive, results);

    public T[] GetComponents<T>() => _gameObject._components.OfType<T>().ToArray();

    /// <summary>
    /// This walk also searches inactive objects; Unity's GetComponentInParent skips inactive
    /// GameObjects unless includeInactive is passed as true.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t._parent)
        {
            var found = t._gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }
}

public class Transform : Component, IEnumerable
{
    [SerializeField] Vector3 _localPosition;
    [SerializeField] Quaternion _localRotation = Quaternion.identity;
    [SerializeField] Vector3 _localScale = Vector3.one;
    internal Transform _parent;
    internal readonly List<Transform> _children = new();

    public Vector3 position
    {
        get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
        set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

    public Vector3 TransformPoint(Vector3 position)
    {
        var p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
        return _parent is null ? p : _parent.TransformPoint(p);
    }

    /// <summary>
    /// InverseTransformPoint is private here, while in Unity it is public.
    /// </summary>
    Vector3 InverseTransformPoint(Vector3 position)
    {
        if (_parent is not null) position = _parent.InverseTransformPoint(position);
        var p = Quaternion.Inverse(_localRotation) * (position - _localPosition);
        return new Vector3(p.x / _localScale.x, p.y / _localScale.y, p.z / _localScale.z);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Transform parent { get => _parent; set => SetParent(value); }

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        bool was = _gameObject.Running;
        Vector3 p = position, s = lossyScale;
        Quaternion r = rotation;
        _parent?._children.Remove(this);
        _parent = parent;
        parent?._children.Add(this);
        if (worldPositionStays)
        {
            position = p;
            rotation = r;
            var ps = parent is null ? Vector3.one : parent.lossyScale;
            _localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
        }
        EngineHost.ActiveChanged(_gameObject, was);
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
}

public class Behaviour : Component
{
    internal bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (this is MonoBehaviour mb && mb._awake && _gameObject.Running)
            {
                if (value) EngineHost.Wake(mb);
                else EngineHost.Disable(mb);
            }
        }
    }

    public bool isActiveAndEnabled => _enabled && _gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool _awake, _started, _on;

    public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine._done = true; }
    public void Invoke(string methodName, float time) => EngineHost.QueueInvoke(this, methodName, time);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        var so = (T)Activator.CreateInstance(typeof(T), true);
        EngineHost.Send(so, "Awake");
        EngineHost.Send(so, "OnEnable");
        return so;
    }
}

public sealed class Coroutine
{
    internal IEnumerator _routine;
    internal MonoBehaviour _owner;
    internal bool _done;
    internal int _frame;
    internal float _wakeAt;
}

public sealed class WaitForSeconds
{
    internal readonly float _seconds;

    public WaitForSeconds(float seconds) { _seconds = seconds; }
}
