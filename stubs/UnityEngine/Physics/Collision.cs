// Stands in for Unity's Collision, ContactPoint, PhysicsMaterial and PhysicsMaterialCombine. Nothing
// collides here, so no Collision is ever sent; tests may build one (stand-in constructor) to call a
// handler.
namespace UnityEngine;

public struct ContactPoint
{
    public ContactPoint(Vector3 point, Vector3 normal)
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

    public Collision(Collider collider, params ContactPoint[] contacts)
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
