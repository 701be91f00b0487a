// Stands in for Unity's joints (Joint, HingeJoint, CharacterJoint, ConfigurableJoint) and their limit
// structs: no physics engine holds them, so they keep the values set and carry no force.
namespace UnityEngine;

public enum ConfigurableJointMotion
{
    Free,
    Limited,
    Locked
}

public struct SoftJointLimit
{
    public float limit { get; set; }
}

public struct SoftJointLimitSpring
{
    public float spring { get; set; }
    public float damper { get; set; }
}

public class Joint : Component
{
    public Rigidbody connectedBody { get; set; }
    public Vector3 anchor { get; set; }
    public Vector3 axis { get; set; } = Vector3.right;
    public Vector3 connectedAnchor { get; set; }
    public bool autoConfigureConnectedAnchor { get; set; } = true;
    public bool enablePreprocessing { get; set; } = true;
    public Vector3 currentForce => Vector3.zero;
}

public class HingeJoint : Joint
{
}

public class CharacterJoint : Joint
{
    public bool enableProjection { get; set; }
    public SoftJointLimit lowTwistLimit { get; set; }
    public SoftJointLimit highTwistLimit { get; set; }
    public SoftJointLimit swing1Limit { get; set; }
    public SoftJointLimit swing2Limit { get; set; }
}

public class ConfigurableJoint : Joint
{
    public ConfigurableJointMotion xMotion { get; set; }
    public ConfigurableJointMotion yMotion { get; set; }
    public ConfigurableJointMotion zMotion { get; set; }
    public ConfigurableJointMotion angularXMotion { get; set; }
    public ConfigurableJointMotion angularYMotion { get; set; }
    public ConfigurableJointMotion angularZMotion { get; set; }
    public SoftJointLimit linearLimit { get; set; }
    public SoftJointLimitSpring linearLimitSpring { get; set; }
    public SoftJointLimit angularYLimit { get; set; }
    public SoftJointLimit angularZLimit { get; set; }
    public SoftJointLimitSpring angularYZLimitSpring { get; set; }
}
