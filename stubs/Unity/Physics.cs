// Stand-in for Unity's physics: rigidbodies moved by their velocity every fixed step, with gravity and the force
// modes, and sphere casts swept against axis-aligned box colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum ForceMode
{
    Acceleration,
    Impulse,
    VelocityChange,
}

public enum QueryTriggerInteraction
{
    Ignore,
}

public class Rigidbody : Component
{
    public float mass = 1f;
    public bool useGravity = true;
    public float linearDamping;
    public Vector3 linearVelocity;
    public Vector3 angularVelocity;

    public Vector3 position
    {
        get => transform.position;
        set => transform.position = value;
    }

    public Quaternion rotation
    {
        get => transform.rotation;
        set => transform.rotation = value;
    }

    public void AddForce(Vector3 force, ForceMode mode)
    {
        linearVelocity += mode switch
        {
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / mass,
            _ => force,
        };
    }

    /// <summary>
    /// Nothing resolves contacts in this stub, so a body keeps moving through colliders where
    /// Unity's solver would stop it.
    /// </summary>
    internal void Simulate(float deltaTime)
    {
        if (useGravity)
        {
            linearVelocity += Physics.gravity * deltaTime;
        }
        linearVelocity *= 1f / (1f + linearDamping * deltaTime);
        position += linearVelocity * deltaTime;
    }
}

public class Collider : Component
{
}

/// <summary>Boxes stay axis-aligned in the stand-in: the transform's rotation does not turn them.</summary>
public class BoxCollider : Collider
{
    public Vector3 size = Vector3.one;
}

public struct RaycastHit
{
    public Collider collider { get; internal set; }

    public float distance { get; internal set; }

    public Vector3 point { get; internal set; }

    public Vector3 normal { get; internal set; }
}

public static class Physics
{
    public static Vector3 gravity = new(0f, -9.81f, 0f);

    /// <summary>Sweeps the sphere against each box grown by the radius; a box that already holds the start gives a
    /// hit at distance 0, as in Unity. The stand-in has no triggers, so queryTriggerInteraction changes nothing.</summary>
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        direction = direction.normalized;
        float[] from = [origin.x, origin.y, origin.z];
        float[] along = [direction.x, direction.y, direction.z];
        List<RaycastHit> hits = [];
        foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
        {
            if ((layerMask & (1 << box.gameObject.layer)) == 0)
            {
                continue;
            }
            Vector3 middle = box.transform.position;
            float[] centre = [middle.x, middle.y, middle.z];
            // Growing each half-size by the radius gives a larger box with square corners, so a
            // sphere passing close to a box's edge or corner can hit here, while Unity's exact
            // sweep of the rounded shape misses it.
            float[] half = [box.size.x / 2f + radius, box.size.y / 2f + radius, box.size.z / 2f + radius];
            float enter = 0f;
            float exit = maxDistance;
            int axis = -1;
            for (int i = 0; i < 3 && enter <= exit; i++)
            {
                float low = centre[i] - half[i] - from[i];
                float high = centre[i] + half[i] - from[i];
                if (Math.Abs(along[i]) < 1e-8f)
                {
                    exit = low > 0f || high < 0f ? -1f : exit;
                    continue;
                }
                float near = Math.Min(low / along[i], high / along[i]);
                if (near > enter)
                {
                    enter = near;
                    axis = i;
                }
                exit = Math.Min(exit, Math.Max(low / along[i], high / along[i]));
            }
            if (enter > exit)
            {
                continue;
            }
            Vector3 normal = axis switch
            {
                0 => new Vector3(-Math.Sign(along[0]), 0f, 0f),
                1 => new Vector3(0f, -Math.Sign(along[1]), 0f),
                2 => new Vector3(0f, 0f, -Math.Sign(along[2])),
                _ => -direction,
            };
            // A sweep that starts inside a grown box keeps axis -1 and distance 0 and gets the
            // origin as its point here; Unity sets the point of such an overlap hit to the zero
            // vector.
            hits.Add(new RaycastHit
            {
                collider = box,
                distance = enter,
                normal = normal,
                point = axis < 0 ? origin : origin + direction * enter - normal * radius,
            });
        }
        return hits.ToArray();
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
    {
        RaycastHit[] hits = SphereCastAll(origin, 0f, direction, maxDistance, ~0, QueryTriggerInteraction.Ignore);
        hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hits.Length > 0;
    }
}
