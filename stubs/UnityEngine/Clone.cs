// Stand-in for the Unity engine (UnityEngine), written for this project: only the members the scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine;

// Instantiate as Unity's serializer does it: serialized fields are copied and references into the
// copied hierarchy (also UnityEvent listener targets) point at the copies.
internal static class Cloner
{
    static readonly HashSet<Type> _engineBases = new()
    {
        typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject),
    };

    public static T Clone<T>(T original, Transform parent, (Vector3 position, Quaternion rotation)? pose) where T : Object
    {
        var source = original as GameObject ?? (original as Component)?._gameObject
            ?? throw new ArgumentException("Instantiate needs a GameObject or a component.");
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component from, Component to)>();
        var root = CopyTree(source, null, map, pairs);
        root.name = source.name + "(Clone)";
        foreach (var (from, to) in pairs) CopyFields(from, to, map);
        if (parent is not null) root._transform.SetParent(parent, false);
        if (pose.HasValue) root._transform.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
        // Awake/OnEnable run only now that the whole copy is wired.
        root.SetActive(source._activeSelf);
        return (T)map[original];
    }

    static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
        go._activeSelf = parent is not null && source._activeSelf;
        if (parent is not null) go._transform.SetParent(parent, false);
        map[source] = go;
        foreach (var c in source._components)
        {
            var copy = c is Transform ? go._transform : (Component)Activator.CreateInstance(c.GetType(), true);
            if (copy != go._transform) go.Attach(copy);
            map[c] = copy;
            pairs.Add((c, copy));
        }
        foreach (var child in source._transform._children) CopyTree(child._gameObject, go._transform, map, pairs);
        return go;
    }

    static void CopyFields(object from, object to, Dictionary<Object, Object> map)
    {
        if (from is Behaviour b) ((Behaviour)to)._enabled = b._enabled;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var t = from.GetType(); !_engineBases.Contains(t); t = t.BaseType)
            foreach (var f in t.GetFields(flags))
                if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Serialized(f.FieldType)
                    && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                    f.SetValue(to, Remap(f.GetValue(from), map));
    }

    // The field types Unity's serializer keeps.
    static bool Serialized(Type t)
    {
        // Every struct counts, unlike Unity, whose serializer skips custom structs not marked
        // [Serializable], so such fields are copied here but not carried over by Unity.
        if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || typeof(UnityEventBase).IsAssignableFrom(t))
            return true;
        if (t.IsArray) return Serialized(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialized(t.GetGenericArguments()[0]);
        return t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t)
            && t.Assembly != typeof(object).Assembly;
    }

    static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            // A null field stays null, whereas Unity's serializer gives a null field of a
            // [Serializable] class type a new instance in the copy.
            case null:
            case string:
                return value;
            case Object o:
                return map.TryGetValue(o, out var copy) ? copy : o;
            case UnityEventBase e:
                var ev = (UnityEventBase)Activator.CreateInstance(e.GetType());
                foreach (var d in e._calls)
                    ev._calls.Add(d.Target is Object target && map.TryGetValue(target, out var t)
                        ? Delegate.CreateDelegate(d.GetType(), t, d.Method) : d);
                return ev;
            case Array a:
                var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) array.SetValue(Remap(a.GetValue(i), map), i);
                return array;
            case IList list:
                var newList = (IList)Activator.CreateInstance(list.GetType());
                foreach (var item in list) newList.Add(Remap(item, map));
                return newList;
        }
        // Structs are copied as they are, so Object references inside them keep pointing at the
        // original, unlike Unity, which remaps them into the copy too.
        if (value.GetType().IsValueType) return value;
        var obj = Activator.CreateInstance(value.GetType(), true);
        CopyFields(value, obj, map);
        return obj;
    }
}
