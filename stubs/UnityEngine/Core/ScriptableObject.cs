// Stands in for Unity's ScriptableObject: the base of data assets (made with new).
namespace UnityEngine;

public class ScriptableObject : Object
{
}
