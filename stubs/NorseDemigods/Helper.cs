// Stands in for the mod NorseDemigods' helpers: a player's demigod, status effect and attributes,
// the damage factor of the demigod level, and spawning, sounding and removing effects.
using System.Collections.Generic;
using NorseDemigods.Attributes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NorseDemigods;

public static class Helper
{
    private const float FxLifetime = 10f;

    public static bool TryGetDemigod<T>(this Player player, out T demigod) where T : Demigod
    {
        demigod = player.GetComponent<T>();
        return demigod != null;
    }

    public static bool TryGetDemigodStatusEffect<T>(this Player player, out T statusEffect) where T : StatusEffect
    {
        foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
        {
            if (se is T found)
            {
                statusEffect = found;
                return true;
            }
        }
        statusEffect = null;
        return false;
    }

    public static bool TryGetDemigodAttribute<T>(this Player player, out T attribute) where T : DemigodAttribute
    {
        attribute = player.TryGetDemigod(out Demigod demigod) && demigod.Attributes.TryGetValue(typeof(T), out DemigodAttribute found) ? (T)found : null;
        return attribute != null;
    }

    // 1 at demigod level 0, up to 2 at level 100.
    public static float GetDamageModifier(Player player) => 1f + player.GetSkillLevel(NorseDemigods.Skill) / 100f;

    // The clip plays once from a sound object at the point, or following the transform, that goes
    // when the clip ends.
    public static void PlaySoundEffect(AudioClip clip, Vector3 position)
    {
        Sound(clip).transform.position = position;
    }

    public static void PlaySoundEffect(AudioClip clip, Transform parent)
    {
        Sound(clip).transform.SetParent(parent, false);
    }

    private static GameObject Sound(AudioClip clip)
    {
        GameObject go = new GameObject("sfx_" + clip.name);
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        source.Play();
        Object.Destroy(go, clip.length + 0.1f);
        return go;
    }

    public static GameObject SpawnGameObject(GameObject prefab, Vector3 position, Quaternion rotation) => Object.Instantiate(prefab, position, rotation);

    public static GameObject SpawnGameObject(GameObject prefab, Transform parent) => Object.Instantiate(prefab, parent);

    // One of the game's prefabs by name; null when the game has none of that name.
    public static GameObject SpawnGameObject(string prefabName, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        return prefab != null ? Object.Instantiate(prefab, position, rotation) : null;
    }

    // An effect plays out and goes after a while, or at once; detached, it stays where it is.
    public static void DestroyFx(GameObject fx, bool immediately = false, bool detach = false)
    {
        if (detach)
        {
            fx.transform.SetParent(null, true);
        }
        Object.Destroy(fx, immediately ? 0f : FxLifetime);
    }

    // Hits every living enemy of the attacker within the radius of the center.
    internal static void DamageAround(Player attacker, Vector3 center, float radius, HitData.DamageTypes damage)
    {
        foreach (Character character in new List<Character>(Character.GetAllCharacters()))
        {
            if (character.IsDead() || !BaseAI.IsEnemy(attacker, character) || Vector3.Distance(character.transform.position, center) > radius)
            {
                continue;
            }
            HitData hit = new HitData { m_damage = damage, m_point = character.GetCenterPoint(), m_dir = (character.transform.position - center).normalized };
            hit.SetAttacker(attacker);
            character.Damage(hit);
        }
    }

    // A networked object goes with its ZDO.
    internal static void Remove(GameObject go)
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Object.Destroy(go);
        }
    }
}
