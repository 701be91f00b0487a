// Stands in for the game's InstanceRenderer: the instances to draw (position, rotation, scale),
// kept in m_instances; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class InstanceRenderer : MonoBehaviour
{
    public bool m_useLod = true;
    public List<Matrix4x4> m_instances = new List<Matrix4x4>();

    public void AddInstance(Vector3 pos, Quaternion rot, float scale) => m_instances.Add(Matrix4x4.TRS(pos, rot, Vector3.one * scale));

    public void Clear() => m_instances.Clear();
}
