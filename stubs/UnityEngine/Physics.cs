// Stand-in for the Unity engine (UnityEngine), written for this project: only the members the scripts call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
}

public abstract class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;

    internal abstract Box WorldBox();
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;

    internal override Box WorldBox() =>
        new Box(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale) * 0.5f, transform.rotation);
}

// An oriented box in world space: unit axes and half extents along them.
internal sealed class Box
{
    public readonly Vector3 Center;
    public readonly Vector3[] Axes;
    public readonly float[] Half;

    public Box(Vector3 center, Vector3 halfExtents, Quaternion rotation)
    {
        Center = center;
        Axes = new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
        Half = new[] { MathF.Abs(halfExtents.x), MathF.Abs(halfExtents.y), MathF.Abs(halfExtents.z) };
    }

    float Radius(Vector3 axis) =>
        Half[0] * MathF.Abs(Vector3.Dot(Axes[0], axis)) + Half[1] * MathF.Abs(Vector3.Dot(Axes[1], axis))
        + Half[2] * MathF.Abs(Vector3.Dot(Axes[2], axis));

    // Separating-axis test; boxes that only touch or overlap by less than Physics.Skin don't count.
    public bool Overlaps(Box other)
    {
        var axes = new List<Vector3>(Axes);
        axes.AddRange(other.Axes);
        foreach (var a in Axes)
            foreach (var b in other.Axes)
            {
                var c = Vector3.Cross(a, b);
                if (c.magnitude > 1e-4f) axes.Add(c.normalized);
            }
        var d = other.Center - Center;
        foreach (var axis in axes)
            if (Radius(axis) + other.Radius(axis) - MathF.Abs(Vector3.Dot(d, axis)) <= Physics.Skin) return false;
        return true;
    }

    public bool Overlaps(Vector3 sphereCenter, float radius)
    {
        var d = sphereCenter - Center;
        float sq = 0f;
        for (int i = 0; i < 3; i++)
        {
            float p = Vector3.Dot(d, Axes[i]), outside = MathF.Abs(p) - Half[i];
            if (outside > 0f) sq += outside * outside;
        }
        return MathF.Sqrt(sq) < radius - Physics.Skin;
    }

    // Slab test: distance along the ray to where it enters the box, and the face normal there.
    public bool Raycast(Ray ray, out float distance, out Vector3 normal)
    {
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        normal = default;
        distance = 0f;
        var o = ray.origin - Center;
        for (int i = 0; i < 3; i++)
        {
            float p = Vector3.Dot(o, Axes[i]), dir = Vector3.Dot(ray.direction, Axes[i]);
            if (MathF.Abs(dir) < 1e-8f)
            {
                if (MathF.Abs(p) > Half[i]) return false;
                continue;
            }
            float t1 = (-Half[i] - p) / dir, t2 = (Half[i] - p) / dir;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > near) { near = t1; normal = dir > 0f ? -Axes[i] : Axes[i]; }
            if (t2 < far) far = t2;
            if (near > far) return false;
        }
        // A ray that starts inside a box doesn't hit it, as in Unity.
        if (near < 0f) return false;
        distance = near;
        return true;
    }
}

public static class Physics
{
    internal const float Skin = 1e-3f;
    internal static HashSet<(Collider, Collider)> _touching = new();

    // Enabled colliders of live active objects that pass the layer mask and trigger rule.
    static List<Collider> Colliders(int layerMask, QueryTriggerInteraction query)
    {
        // UseGlobal lets triggers in, as Collide does. Unity instead follows
        // Physics.queriesHitTriggers, which is true by default but can be changed.
        var list = new List<Collider>();
        foreach (var c in EngineHost.Found())
            if (c is Collider col && col.enabled && (layerMask & (1 << c._gameObject.layer)) != 0
                && !(col.isTrigger && query == QueryTriggerInteraction.Ignore))
                list.Add(col);
        return list;
    }

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        bool hit = false;
        foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            if (c.WorldBox().Raycast(ray, out float d, out Vector3 n) && d <= maxDistance && (!hit || d < hitInfo.distance))
            {
                hit = true;
                hitInfo = new RaycastHit { point = ray.origin + ray.direction * d, normal = n, distance = d, collider = c };
            }
        return hit;
    }

    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        var box = new Box(center, halfExtents, orientation);
        return Colliders(layerMask, queryTriggerInteraction).FindAll(c => box.Overlaps(c.WorldBox())).ToArray();
    }

    public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Colliders(layerMask, queryTriggerInteraction).Exists(c => c.WorldBox().Overlaps(position, radius));

    // Once a frame: OnTriggerEnter/Exit for trigger pairs that began or stopped touching.
    internal static void Triggers()
    {
        // Any two enabled colliders on different objects can form a pair, with no Rigidbody
        // needed. Unity sends trigger messages only when at least one of the two has a Rigidbody.
        var all = Colliders(~0, QueryTriggerInteraction.Collide);
        var now = new HashSet<(Collider, Collider)>();
        for (int i = 0; i < all.Count; i++)
        {
            if (!all[i].isTrigger) continue;
            var box = all[i].WorldBox();
            for (int j = 0; j < all.Count; j++)
            {
                // Pairs are kept in creation order, so a pair is the same whichever side is the trigger.
                var pair = i < j ? (all[i], all[j]) : (all[j], all[i]);
                if (!ReferenceEquals(all[i]._gameObject, all[j]._gameObject) && !now.Contains(pair) && box.Overlaps(all[j].WorldBox()))
                    now.Add(pair);
            }
        }
        var before = _touching;
        _touching = now;
        foreach (var (a, b) in now)
            if (!before.Contains((a, b))) Notify("OnTriggerEnter", a, b);
        foreach (var (a, b) in before)
            if (!now.Contains((a, b))) Notify("OnTriggerExit", a, b);
    }

    static void Notify(string message, Collider a, Collider b)
    {
        if (a._gameObject.Running) EngineHost.SendAll(a._gameObject, message, b);
        if (b._gameObject.Running) EngineHost.SendAll(b._gameObject, message, a);
    }
}

public class Camera : Behaviour
{
    public float fieldOfView = 60f;
    const float NearClipPlane = 0.3f;

    /// <summary>
    /// The first enabled camera is returned whatever its tag. Unity's Camera.main returns the first
    /// enabled camera tagged MainCamera, or null if there is none.
    /// </summary>
    public static Camera main => EngineHost.Found().OfType<Camera>().FirstOrDefault(c => c.enabled);

    // A perspective camera: the ray starts on the near plane and goes through the screen point.
    public Ray ScreenPointToRay(Vector3 pos)
    {
        float tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        float aspect = (float)Screen.width / Screen.height;
        var local = new Vector3((2f * pos.x / Screen.width - 1f) * tan * aspect, (2f * pos.y / Screen.height - 1f) * tan, 1f);
        var t = transform;
        return new Ray(t.position + t.rotation * (local * NearClipPlane), t.rotation * local);
    }
}

public static class Screen
{
    /// <summary>
    /// The size is fixed here, whereas Unity reports the size of the current window or display.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

// Nothing is drawn: renderers only hold their materials.
public class Renderer : Component
{
    public Material[] sharedMaterials = new Material[0];
}

public class Material : Object
{
    public Material(string name) { this.name = name; }
}
