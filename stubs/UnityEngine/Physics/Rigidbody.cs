// Stands in for Unity's Rigidbody: no physics engine. Each fixed step it applies pending
// MovePosition/MoveRotation, then (unless kinematic) gravity, the pushes added since the last step and
// damping, and moves its transform by its velocities. With a collider it comes to rest on the ground
// (Physics.Ground) and sends OnCollisionEnter when it comes to touch another collider; nothing else
// stops it.
using System.Collections.Generic;

namespace UnityEngine;

public enum ForceMode
{
    Force,
    Acceleration,
    Impulse,
    VelocityChange
}

[System.Flags]
public enum RigidbodyConstraints
{
    None = 0,
    FreezeRotation = 112
}

public enum RigidbodyInterpolation
{
    None,
    Interpolate
}

public enum CollisionDetectionMode
{
    Discrete,
    Continuous,
    ContinuousDynamic
}

public class Rigidbody : Component
{
    private Vector3? moveTo;
    private Quaternion? turnTo;
    // Changes of velocity per second added since the last step.
    private Vector3 accel, angularAccel;
    // The colliders it touched after the last step.
    private readonly HashSet<Collider> touching = new HashSet<Collider>();

    public Vector3 linearVelocity { get; set; }

    // The older name of linearVelocity.
    public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }

    // Radians per second about the axis it points along.
    public Vector3 angularVelocity { get; set; }
    public float mass { get; set; } = 1f;
    public float linearDamping { get; set; }
    public float angularDamping { get; set; } = 0.05f;
    public float maxAngularVelocity { get; set; } = 7f;
    public float maxDepenetrationVelocity { get; set; } = float.PositiveInfinity;
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
    public Vector3 centerOfMass { get; set; }
    public Vector3 inertiaTensor { get; set; } = Vector3.one;
    public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
    public RigidbodyConstraints constraints { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }

    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    // Taken at the next fixed step.
    public void MovePosition(Vector3 position) => moveTo = position;
    public void MoveRotation(Quaternion rot) => turnTo = rot;

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => accel += Rate(force, mode);

    // The inertia tensor is left out: a torque turns the body as a force moves it.
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularAccel += Rate(torque, mode);

    // The change of velocity per second a push gives when spread over one fixed step.
    private Vector3 Rate(Vector3 push, ForceMode mode) => mode switch
    {
        ForceMode.Force => push / mass,
        ForceMode.Acceleration => push,
        ForceMode.Impulse => push / mass / Time.fixedDeltaTime,
        _ => push / Time.fixedDeltaTime
    };

    internal override void EngineFixedStep(float dt)
    {
        Transform t = transform;
        if (moveTo.HasValue) t.position = moveTo.Value;
        if (turnTo.HasValue) t.rotation = turnTo.Value;
        moveTo = null;
        turnTo = null;
        if (isKinematic)
        {
            accel = angularAccel = Vector3.zero;
            return;
        }
        Vector3 v = linearVelocity + accel * dt;
        if (useGravity) v += Physics.gravity * dt;
        linearVelocity = v / (1f + dt * linearDamping);
        angularVelocity = Vector3.ClampMagnitude((angularVelocity + angularAccel * dt) / (1f + dt * angularDamping), maxAngularVelocity);
        accel = angularAccel = Vector3.zero;
        t.position += linearVelocity * dt;
        float turn = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
        if (turn > 0f && (constraints & RigidbodyConstraints.FreezeRotation) == 0)
            t.rotation = Quaternion.AngleAxis(turn, angularVelocity) * t.rotation;
        List<Collider> own = Shapes();
        Rest(own);
        if (detectCollisions && EngineLoop.Answers(gameObject, "OnCollisionEnter")) Touch(own);
    }

    // The enabled solid colliders that move with it: on its GameObject or below, those of the bodies
    // it carries (its wheels) too, as no joint holds them here.
    private List<Collider> Shapes()
    {
        var own = new List<Collider>();
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            if (c.enabled && !c.isTrigger) own.Add(c);
        }
        return own;
    }

    // Lifted so that its lowest collider lies on the ground, its fall stopped.
    private void Rest(List<Collider> own)
    {
        if (Physics.Ground == null || own.Count == 0) return;
        float low = float.PositiveInfinity;
        foreach (Collider c in own) low = Mathf.Min(low, c.bounds.min.y);
        float lift = Physics.Ground(transform.position) - low;
        if (lift <= 0f) return;
        transform.position += Vector3.up * lift;
        if (linearVelocity.y < 0f) linearVelocity = new Vector3(linearVelocity.x, 0f, linearVelocity.z);
    }

    // Each other solid collider that one of its own now touches, and did not after the last step, is
    // sent to its scripts as a Collision, with the point where they meet and the normal from the
    // other toward this body.
    private void Touch(List<Collider> own)
    {
        var now = new HashSet<Collider>();
        foreach (Collider other in EngineLoop.Find<Collider>())
        {
            if (!other.enabled || other.isTrigger || own.Contains(other)) continue;
            foreach (Collider mine in own)
            {
                if (Physics.GetIgnoreCollision(mine, other) || !mine.Touches(other, out Vector3 point)) continue;
                now.Add(other);
                if (touching.Contains(other)) break;
                Vector3 normal = (transform.position - point).normalized;
                EngineLoop.SendMessage(gameObject, "OnCollisionEnter", new Collision(other, new ContactPoint(point, normal)));
                break;
            }
        }
        touching.Clear();
        touching.UnionWith(now);
    }
}
