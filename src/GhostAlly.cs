/*
 * Spawns tamed creature parties around a player for a biome and keeps each one as a timed,
 * ghost-tinted ally until it expires. The expiry time, size factor and owning player ID are
 * written to the creature's networked ZDO, so that state outlives reloads and is shared between
 * clients. A Harmony postfix on Character.Awake re-adds the GhostAlly component to any non-player
 * character whose ZDO carries a positive expiry. Only the ZDO owner runs the once-per-second tick
 * that drains health, re-targets the master and destroys the creature when time runs out.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>Kvasir's banished spirits. They fight beside him like any follower, fade from this world
/// after a fixed time, and vanish when destroyed.</summary>
internal class GhostAlly : MonoBehaviour
{
    /// <summary>
    /// Lifetime in seconds. Start also uses it to tell a fresh summon (more than Life - 3 seconds
    /// left) from a reloaded one.
    /// </summary>
    private const float Life = 45f;
    private const float Fade = 0.3f;
    private const int MaxAlive = 16;

    private static readonly int UntilKey = "opt_ghost_until".GetStableHashCode();
    private static readonly int ScaleKey = "opt_ghost_scale".GetStableHashCode();
    private static readonly int MasterKey = "opt_ghost_master".GetStableHashCode();

    /// <summary>
    /// Shared by all instances and filled only by Spawn on this client. Destroyed objects compare
    /// equal to null, so RemoveAll prunes them before any count is taken.
    /// </summary>
    private static readonly List<GameObject> summoned = new();

    private Character character;
    private ZNetView nview;
    private float nextTick;

    public static bool AnySummoned => summoned.Count > 0;

    public static bool HasRoom(int biome)
    {
        // Summon ignores a biome outside this range, so there is nothing to block.
        if (biome <= 0 || biome >= RuneLore.Ghosts.Length)
        {
            return true;
        }
        summoned.RemoveAll(go => go == null);
        int wanted = 0;
        foreach (KeyValuePair<string[], int> kvp in RuneLore.Ghosts[biome])
        {
            wanted += kvp.Value;
        }
        // Example: with 10 alive and a party of 4 + 3, the total is 17, which is over 16, so the
        // answer is false.
        return summoned.Count + wanted <= MaxAlive;
    }

    /// <summary>Spawn the biome's ghost party around the caster: tamed, boss-stripped, tinted ghostly,
    /// dissolving out of the world after <see cref="Life"/> seconds or when slain.</summary>
    public static void Summon(Player kvasir, int biome)
    {
        if (biome <= 0 || biome >= RuneLore.Ghosts.Length || ZNetScene.instance == null)
        {
            return;
        }
        summoned.RemoveAll(go => go == null);
        int index = 0;
        foreach (KeyValuePair<string[], int> kvp in RuneLore.Ghosts[biome])
        {
            GameObject prefab = null;
            // Names act as fallbacks, and the first one that resolves to a prefab is used.
            foreach (string name in kvp.Key)
            {
                prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null)
                {
                    break;
                }
            }
            if (prefab == null)
            {
                Plugin.Log("Ghost ally prefab not found: " + string.Join("/", kvp.Key));
                continue;
            }
            // The cap is checked before each spawn, so a party can be cut short partway through.
            for (int i = 0; i < kvp.Value && summoned.Count < MaxAlive; ++i)
            {
                Spawn(kvasir, prefab, index++);
            }
        }
    }

    private static void Spawn(Player kvasir, GameObject prefab, int index)
    {
        // Each index rotates further from the caster's facing and sits a little farther out. Index
        // 0 lands at 120° and 2 m, and index 2 at 214° and 2.5 m.
        float angle = 120f + index * 47f;
        Vector3 offset = Quaternion.Euler(0f, kvasir.transform.eulerAngles.y + angle, 0f) * Vector3.forward * (2f + index * 0.25f);
        Vector3 pos = kvasir.transform.position + offset;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float height))
        {
            // Snaps to the ground height plus a small lift. Where no solid height is found, the
            // caster's height is kept.
            pos.y = height + 0.2f;
        }
        GameObject go = Object.Instantiate(prefab, pos, kvasir.transform.rotation);
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid())
        {
            return;
        }
        // Stored as absolute network time, so every client and a later reload compare against the
        // same deadline.
        nv.GetZDO().Set(UntilKey, (float)(ZNet.instance.GetTimeSeconds() + Life));
        nv.GetZDO().Set(ScaleKey, RuneLore.GhostScale(prefab.name));
        nv.GetZDO().Set(MasterKey, kvasir.GetPlayerID());
        Character ch = go.GetComponent<Character>();
        ch.m_boss = false;
        ch.m_defeatSetGlobalKey = "";
        ch.SetTamed(true);
        go.GetComponent<MonsterAI>()?.SetFollowTarget(kvasir.gameObject);
        // The Awake patch runs during Instantiate, before the expiry is set, so normally the
        // component is added here. The check guards against adding a second one.
        if (go.GetComponent<GhostAlly>() == null)
        {
            go.AddComponent<GhostAlly>();
        }
        summoned.Add(go);
    }

    private float lookUntil = -1f;
    private float nextLook;
    private MonsterAI ai;
    /// <summary>
    /// Renderers already swapped, so each is converted only once across the repeated passes.
    /// </summary>
    private readonly HashSet<Renderer> ghosted = new();

    private void Start()
    {
        character = GetComponent<Character>();
        nview = GetComponent<ZNetView>();
        // Never counts as a new boss unlock on a late load, and drops nothing.
        character.m_boss = false;
        character.m_defeatSetGlobalKey = "";
        GetComponent<CharacterDrop>()?.SetDropsEnabled(false);
        float scale = nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ScaleKey, 1f) : 1f;
        // A stored scale of 0.1 or less is ignored, as is a scale of 1.
        if (scale > 0.1f && !Mathf.Approximately(scale, 1f))
        {
            transform.localScale *= scale;
        }
        ApplyGhostLook();
        // The spawn sound plays only in roughly the first 3 seconds of life, so ghosts restored on
        // reload stay silent.
        if (nview != null && nview.IsValid() && ZNet.instance != null && nview.GetZDO().GetFloat(UntilKey, 0f) - ZNet.instance.GetTimeSeconds() > Life - 3f)
        {
            RuneSound.Play(NorseDemigods.Resources.SfxWispSpawn, transform.position, 0.7f, Random.Range(0.85f, 1.1f), 40f);
        }
    }

    private void OnDestroy()
    {
        // The decay sound plays only when the ghost is alive and within 1.5 s of expiry, meaning a
        // timed fade. It does not play for a kill or an earlier unload.
        if (nview != null && nview.IsValid() && ZNet.instance != null && character != null && !character.IsDead()
            && ZNet.instance.GetTimeSeconds() >= nview.GetZDO().GetFloat(UntilKey, 0f) - 1.5f)
        {
            RuneSound.Play(NorseDemigods.Resources.SfxDecay1, transform.position, 0.6f, 1.2f, 40f);
        }
    }

    /// <summary>Swaps every mesh material for its ghost variant and turns off its shadows; particles, lines and
    /// trails are left untouched. Run again for a few seconds to catch renderers that attach a beat after
    /// the companion.</summary>
    private void ApplyGhostLook()
    {
        if (lookUntil < 0f)
        {
            // The retry window is fixed on the first call only.
            lookUntil = Time.time + 6f;
        }
        // Leaves nothing marked, so Update's retries can still apply the look once the material
        // exists.
        if (Combat.LineMaterial == null)
        {
            return;
        }
        foreach (Renderer rend in GetComponentsInChildren<Renderer>(true))
        {
            if (rend is ParticleSystemRenderer or LineRenderer or TrailRenderer || !ghosted.Add(rend))
            {
                continue;
            }
            Material[] mats = rend.sharedMaterials;
            for (int i = 0; i < mats.Length; ++i)
            {
                mats[i] = KvasirFx.GhostMaterial(mats[i]);
            }
            rend.sharedMaterials = mats;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    private void Update()
    {
        // Reapplies every 0.5 s until the 6 s window closes.
        if (Time.time < lookUntil && Time.time >= nextLook)
        {
            nextLook = Time.time + 0.5f;
            ApplyGhostLook();
        }
        if (Time.time < nextTick || nview == null || !nview.IsValid() || !nview.IsOwner() || character.IsDead())
        {
            return;
        }
        nextTick = Time.time + 1f;
        float until = nview.GetZDO().GetFloat(UntilKey, 0f);
        if (ZNet.instance.GetTimeSeconds() >= until)
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        // Fade out: drains 30% of max health over the summon's life without ever killing it.
        float drain = character.GetMaxHealth() * Fade / Life * 1f;
        character.SetHealth(Mathf.Max(1f, character.GetHealth() - drain));
        if (ai == null)
        {
            ai = GetComponent<MonsterAI>();
        }
        // When the follow target is lost, for example after a reload, the master is found again by
        // the stored player ID among the loaded players.
        if (ai != null && ai.GetFollowTarget() == null)
        {
            long masterId = nview.GetZDO().GetLong(MasterKey, 0L);
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p.GetPlayerID() == masterId)
                {
                    ai.SetFollowTarget(p.gameObject);
                    break;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    private static class Character_Awake_Patch
    {
        private static void Postfix(Character __instance)
        {
            if (__instance is Player)
            {
                return;
            }
            ZNetView nv = __instance.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // A positive expiry marks a summoned ghost, so a reloaded one gets its component back.
            if (zdo != null && zdo.GetFloat(UntilKey, 0f) > 0f && __instance.GetComponent<GhostAlly>() == null)
            {
                __instance.gameObject.AddComponent<GhostAlly>();
            }
        }
    }
}
