// Stands in for Unity's AudioMixerGroup: a named output, nothing is mixed.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object
{
}
