// Stands in for Unity's Rigidbody: no physics engine and no collisions. Each fixed step it applies
// pending MovePosition/MoveRotation, then (unless kinematic) gravity, the pushes added since the last
// step and damping, and moves its transform by its velocities.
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
    }
}
