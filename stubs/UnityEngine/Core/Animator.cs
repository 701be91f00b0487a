// Stands in for Unity's Animator: no animation is played; parameters are kept by name, and a humanoid's
// bones are the descendant transforms named like the HumanBodyBones values.
using System.Collections.Generic;

namespace UnityEngine;

public class Animator : Behaviour
{
    private Dictionary<string, AnimatorControllerParameterType> kinds = new Dictionary<string, AnimatorControllerParameterType>();
    private Dictionary<string, float> values = new Dictionary<string, float>();

    public float speed { get; set; } = 1f;

    public bool applyRootMotion { get; set; }

    public AnimatorCullingMode cullingMode { get; set; }

    public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

    /// The parameters set so far (a stand-in character declares its own by setting them).
    public AnimatorControllerParameter[] parameters
    {
        get
        {
            var list = new List<AnimatorControllerParameter>();
            foreach (var kind in kinds) list.Add(new AnimatorControllerParameter { name = kind.Key, type = kind.Value });
            return list.ToArray();
        }
    }

    public Transform GetBoneTransform(HumanBodyBones humanBoneId) => Find(transform, humanBoneId.ToString());

    private static Transform Find(Transform t, string bone)
    {
        foreach (Transform child in t.children)
        {
            if (child.name == bone) return child;
            Transform found = Find(child, bone);
            if (found != null) return found;
        }
        return null;
    }

    public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);

    public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);

    public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);

    /// <summary>
    /// A trigger stays at 1 here until it is set again; nothing consumes it, as a transition would
    /// in Unity.
    /// </summary>
    public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 1f);

    public bool GetBool(string name) => GetFloat(name) != 0f;

    /// <summary>
    /// An unknown name reads as 0 here, without the warning Unity logs for a missing parameter.
    /// </summary>
    public float GetFloat(string name) => values.TryGetValue(name, out float v) ? v : 0f;

    public int GetInteger(string name) => (int)GetFloat(name);

    private void Set(string name, AnimatorControllerParameterType type, float value)
    {
        kinds.TryAdd(name, type);
        values[name] = value;
    }

    internal override Component EngineClone(GameObject owner)
    {
        var copy = (Animator)base.EngineClone(owner);
        copy.kinds = new Dictionary<string, AnimatorControllerParameterType>(kinds);
        copy.values = new Dictionary<string, float>(values);
        return copy;
    }
}

public class AnimatorControllerParameter
{
    public string name { get; set; }

    public AnimatorControllerParameterType type { get; set; }
}

public enum AnimatorControllerParameterType
{
    Float = 1,
    Int = 3,
    Bool = 4,
    Trigger = 9,
}

public enum AnimatorCullingMode
{
    AlwaysAnimate,
    CullUpdateTransforms,
    CullCompletely,
}
