// Stands in for Unity's Collision, ContactPoint, PhysicsMaterial and PhysicsMaterialCombine. A Rigidbody
// builds a Collision (stand-in constructor) when it comes to touch another collider: that collider and
// the one point where they meet.
namespace UnityEngine;

public struct ContactPoint
{
    internal ContactPoint(Vector3 point, Vector3 normal)
    {
        this.point = point;
        this.normal = normal;
    }

    public Vector3 point { get; }
    public Vector3 normal { get; }
}

public class Collision
{
    private readonly ContactPoint[] contacts;

    internal Collision(Collider collider, params ContactPoint[] contacts)
    {
        this.collider = collider;
        this.contacts = contacts;
    }

    public Collider collider { get; }
    public int contactCount => contacts.Length;

    public ContactPoint GetContact(int index) => contacts[index];
}

public enum PhysicsMaterialCombine
{
    Average,
    Minimum,
    Maximum
}

public class PhysicsMaterial : Object
{
    public PhysicsMaterial()
    {
    }

    public PhysicsMaterial(string name)
    {
        this.name = name;
    }

    public float dynamicFriction { get; set; } = 0.6f;
    public float staticFriction { get; set; } = 0.6f;
    public float bounciness { get; set; }
    public PhysicsMaterialCombine frictionCombine { get; set; }
    public PhysicsMaterialCombine bounceCombine { get; set; }
}
