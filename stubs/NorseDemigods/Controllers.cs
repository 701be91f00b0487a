// Stands in for the mod NorseDemigods' effect controllers: an effect's sound player, and the
// lightning prefabs made on first need.
using UnityEngine;

namespace NorseDemigods.Controllers;

// Plays the effect's sound sources from its start; Stop silences them.
public class AudioPlayer : MonoBehaviour
{
    private void Start()
    {
        foreach (AudioSource source in GetComponents<AudioSource>())
        {
            source.Play();
        }
    }

    public void Stop()
    {
        foreach (AudioSource source in GetComponents<AudioSource>())
        {
            source.Stop();
        }
    }
}

public static class LightningEffect
{
    public static void CreatePrefabs()
    {
        Cache.FxLightningWithoutSoundOffline = Resources.Prefab("FxLightningWithoutSoundOffline");
    }
}
