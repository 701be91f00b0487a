// Stands in for Unity's Component, Behaviour and MonoBehaviour: parts of a GameObject, made only by
// AddComponent; behaviours can be switched off; scripts get their messages from EngineLoop and run
// coroutines and delayed calls. A destroyed component's gameObject, transform and GetComponent throw
// MissingReferenceException, as the engine's do.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject engineGameObject;
    internal bool engineAwoken;
    internal bool engineActive;
    internal bool engineOn;
    internal bool engineStarted;

    public GameObject gameObject => engineDestroyed ? throw new MissingReferenceException(GetType().Name) : engineGameObject;

    public Transform transform => gameObject.transform;

    public override string name
    {
        get => engineGameObject.name;
        set => engineGameObject.name = value;
    }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public bool TryGetComponent<T>(out T component) => engineGameObject.TryGetComponent(out component);

    public T[] GetComponents<T>() => engineGameObject.GetComponents<T>();

    public T GetComponentInChildren<T>() => engineGameObject.GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive) => engineGameObject.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>() => engineGameObject.GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive) => engineGameObject.GetComponentsInChildren<T>(includeInactive);

    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) =>
        engineGameObject.GetComponentsInChildren(includeInactive, result);

    public T GetComponentInParent<T>() => engineGameObject.GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive) => engineGameObject.GetComponentInParent<T>(includeInactive);

    /// Called by EngineLoop once per fixed step, after the FixedUpdate messages, while the GameObject is
    /// active in the hierarchy.
    internal virtual void EngineFixedStep(float dt)
    {
    }

    /// Called by EngineLoop once per frame, after the Update messages, while the GameObject is active in
    /// the hierarchy.
    internal virtual void EngineUpdate(float dt)
    {
    }

    /// The copy of this component that Instantiate puts on the copied GameObject: fields as they are,
    /// no message run yet.
    internal virtual Component EngineClone(GameObject owner)
    {
        var copy = (Component)MemberwiseClone();
        copy.EngineNewId();
        copy.engineGameObject = owner;
        copy.engineAwoken = copy.engineActive = copy.engineOn = copy.engineStarted = false;
        return copy;
    }
}

public class Behaviour : Component
{
    private bool enabledFlag = true;

    public bool enabled
    {
        get => enabledFlag;
        set
        {
            if (enabledFlag == value) return;
            enabledFlag = value;
            EngineLoop.Refresh(this);
        }
    }

    public bool isActiveAndEnabled => engineOn;
}

public class MonoBehaviour : Behaviour
{
    public bool useGUILayout { get; set; } = true;

    /// Runs the routine up to its first yield at once, then EngineLoop resumes it.
    public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

    /// Calls the named method of this script after the delay (game time).
    public void Invoke(string methodName, float time) => EngineLoop.Invoke(this, methodName, time);
}

public class MissingReferenceException : System.Exception
{
    public MissingReferenceException(string message) : base(message)
    {
    }
}
