/*
 * Supplies the shared targeting and damage helpers behind the powers. Sphere overlaps and casts
 * against the character layers find hostile characters, every living character, or the single
 * target in view or in an aim cone. Hit builds a HitData with a flattened push direction and can
 * start a repeating stagger coroutine, while DamageEnvironment sweeps non-character destructibles
 * with equal blunt, chop and pickaxe damage. The query buffers and result lists are static and
 * shared, so a returned list is overwritten by the next call of the same method and must be copied
 * if kept.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

// Generic combat helpers used by the god powers.
internal static class Combat
{
    // Enemy characters around a point.
    public static List<Character> FindEnemies(Player attacker, Vector3 center, float radius)
    {
        // The caller receives the shared static list itself, so it must be read before FindEnemies
        // runs again.
        List<Character> list = enemies;
        list.Clear();
        // The non-alloc overlap fills at most the 128-slot buffer, and any colliders past that are
        // ignored.
        int count = Physics.OverlapSphereNonAlloc(center, radius, overlap, CharacterMask);
        for (int i = 0; i < count; ++i)
        {
            // One character can own several colliders, so the Contains check below keeps each
            // character only once.
            Character character = overlap[i].GetComponentInParent<Character>();
            if (character == null || character == attacker || character.IsDead() || list.Contains(character))
                continue;
            // Faction hostility comes from BaseAI.IsEnemy, so neutral or friendly characters in
            // range are dropped.
            if (BaseAI.IsEnemy(attacker, character))
                list.Add(character);
        }
        return list;
    }

    // Every living character (players included) around a point.
    public static List<Character> FindCharacters(Vector3 center, float radius)
    {
        // This list is separate from the enemy list, so results from FindEnemies and
        // FindCharacters do not overwrite each other.
        characters.Clear();
        int count = Physics.OverlapSphereNonAlloc(center, radius, overlap, CharacterMask);
        for (int i = 0; i < count; ++i)
        {
            Character character = overlap[i].GetComponentInParent<Character>();
            // Nobody is excluded here, so the caster and allies are returned too.
            if (character != null && !character.IsDead() && !characters.Contains(character))
                characters.Add(character);
        }
        return characters;
    }

    // Aim assist: picks the nearest enemy along the camera's line of sight.
    public static Character FindLookedAtEnemy(Player self, float range)
    {
        // Without a game camera there is no view ray, so the method gives up and returns null.
        Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (camera == null)
            return null;

        Character best = null;
        float bestDistance = float.MaxValue;
        // The 0.6 m sphere is cast from the camera, not the player, and non-alloc hits come
        // unordered, so the loop tracks the smallest distance itself.
        int count = Physics.SphereCastNonAlloc(camera.position, 0.6f, camera.forward, rayHits, range, CharacterMask);
        for (int i = 0; i < count; ++i)
        {
            Character character = rayHits[i].collider.GetComponentInParent<Character>();
            if (character == null || character == self || character.IsDead())
                continue;
            // The strict comparison keeps the first of two hits at equal distance.
            if (!BaseAI.IsEnemy(self, character) || rayHits[i].distance >= bestDistance)
                continue;
            bestDistance = rayHits[i].distance;
            best = character;
        }
        return best;
    }

    // The character closest to the point the character is aiming at (inside a cone).
    public static Character FindAimed(Player self, float range, float maxAngle, List<Character> skip = null)
    {
        Character best = null;
        // Only angles strictly below maxAngle qualify: with maxAngle 30 and targets at 12° and
        // 25°, the 12° one wins whatever their distances.
        float bestAngle = maxAngle;
        Vector3 eye = self.GetCenterPoint();
        Vector3 forward = self.GetLookDir();
        // No hostility check is made, so allies inside the cone can be chosen.
        int count = Physics.OverlapSphereNonAlloc(eye, range, overlap, CharacterMask);
        for (int i = 0; i < count; ++i)
        {
            Character character = overlap[i].GetComponentInParent<Character>();
            if (character == null || character == self || character.IsDead())
                continue;
            if (skip != null && skip.Contains(character))
                continue;
            float angle = Vector3.Angle(forward, character.GetCenterPoint() - eye);
            if (angle >= bestAngle)
                continue;
            bestAngle = angle;
            best = character;
        }
        return best;
    }

    // A direct hit with a physical push and an optional stagger.
    public static void Hit(Player attacker, Character target, float blunt, float lightning, float push, float stunTime)
    {
        HitData.DamageTypes damage = new HitData.DamageTypes { m_blunt = blunt, m_lightning = lightning };
        Hit(attacker, target, damage, push, stunTime);
    }

    public static void Hit(Player attacker, Character target, HitData.DamageTypes damage, float push, float stunTime)
    {
        // The push points away from the attacker's position.
        Hit(attacker, target, damage, push, stunTime, attacker.transform.position);
    }

    public static void Hit(Player attacker, Character target, HitData.DamageTypes damage, float push, float stunTime, Vector3 from)
    {
        // Against players, spirit damage is turned into plain damage.
        damage.Modify(Plugin.Balance);
        if (target is Player)
        {
            damage.m_damage += damage.m_spirit;
            damage.m_spirit = 0f;
        }

        Vector3 pushDir = target.transform.position - from;
        pushDir.y = 0f;
        // A horizontal offset under about 0.03 m cannot be normalized reliably, so the attacker's
        // facing is used instead.
        pushDir = pushDir.sqrMagnitude > 0.001f ? pushDir.normalized : attacker.transform.forward;

        HitData hit = new HitData();
        hit.m_damage = damage;
        hit.m_point = target.GetCenterPoint();
        hit.m_dir = pushDir;
        hit.m_pushForce = push;
        hit.m_staggerMultiplier = 10f;
        hit.SetAttacker(attacker);
        target.Damage(hit);

        // The coroutine runs on the plugin instance, so the stun outlives the calling method.
        if (stunTime > 0f)
            Plugin.Instance.StartCoroutine(Stun(target, pushDir, stunTime));
    }

    // Damages every destructible object touching the area, except characters.
    // Built pieces are left alone unless asked for.
    public static void DamageEnvironment(Player attacker, Vector3 center, float radius, float damage)
    {
        // By default built pieces are spared and tool tier 2 is used.
        DamageEnvironment(attacker, center, radius, damage, false, 2);
    }

    public static void DamageEnvironment(Player attacker, Vector3 center, float radius, float damage, bool buildings, short toolTier)
    {
        // Clearing the set means it removes duplicates only within this one call, and a tree
        // factor of 1 gives trees full damage.
        singleHit.Clear();
        DamageEnvironment(attacker, center, radius, damage, buildings, toolTier, singleHit, 1f);
    }

    // Objects already in "done" are skipped, so a power never damages them twice.
    // "treeFactor" scales the damage dealt to trees and logs. "marker" is stored
    // in the hit's status effect hash.
    public static void DamageEnvironment(Player attacker, Vector3 center, float radius, float damage, bool buildings, short toolTier, HashSet<IDestructible> done, float treeFactor, int marker = 0)
    {
        // Zero or negative damage returns before any physics query.
        if (damage <= 0f)
            return;

        // No layer mask is passed, so every layer is scanned and characters are filtered out
        // below.
        int count = Physics.OverlapSphereNonAlloc(center, radius, overlap);
        for (int i = 0; i < count; ++i)
        {
            Collider collider = overlap[i];
            IDestructible destructible = collider.GetComponentInParent<IDestructible>();
            if (destructible == null || destructible is Character)
                continue;

            // Built pieces only when requested.
            if (!buildings && destructible is WearNTear)
                continue;

            if (destructible is WearNTear)
            {
                // Built pieces only within reach of the center.
                float distance = (collider.bounds.ClosestPoint(center) - center).sqrMagnitude;
                // Squared distances are compared: bounds 2 m from the center give 4 > 3.24, so the
                // piece is skipped even when it lies inside the radius.
                if (distance > BuildingReach * BuildingReach)
                    continue;
            }

            // Trees and logs take a fraction of the damage of the rest of the terrain.
            if (!done.Add(destructible))
                continue;
            // Only objects newly added to done get here, so an object with several colliders or
            // one already in a reused set is hit once; with a tree factor of 0.25 a tree takes 25
            // of 100.
            float amount = destructible is TreeBase || destructible is TreeLog ? damage * treeFactor : damage;

            HitData hit = new HitData();
            hit.m_damage.m_blunt = amount;
            hit.m_damage.m_chop = amount;
            hit.m_damage.m_pickaxe = amount;
            hit.m_toolTier = toolTier;
            hit.m_point = SupportsClosestPoint(collider) ? collider.ClosestPoint(center) : collider.bounds.ClosestPoint(center);
            // When the center lies on or inside the collider, the point matches the center and the
            // hit direction falls back to straight down.
            hit.m_dir = (hit.m_point - center).sqrMagnitude > 0.001f ? (hit.m_point - center).normalized : Vector3.down;
            hit.m_hitCollider = collider;
            hit.SetAttacker(attacker);
            // The marker is copied unchanged into the status effect hash and defaults to 0.
            hit.m_statusEffectHash = marker;
            destructible.Damage(hit);
        }
    }

    // Collider.ClosestPoint only works on primitive colliders and convex meshes;
    // the others use the closest point on their bounds.
    private static bool SupportsClosestPoint(Collider collider)
    {
        if (collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider)
            return true;
        return collider is MeshCollider mesh && mesh.convex;
    }

    // Keeps a character staggered for the given time.
    internal static IEnumerator Stun(Character target, Vector3 dir, float duration)
    {
        float elapsed = 0f;
        // The loop ends early once the target is destroyed or dies.
        while (elapsed < duration && target != null && !target.IsDead())
        {
            // Stagger is applied only when the target is not already staggering, using the reverse
            // of the push direction.
            if (!target.IsStaggering())
                target.Stagger(-dir);
            yield return new WaitForSeconds(StaggerRepeat);
            // Time advances in fixed 0.6 s steps, so a duration of 1.0 runs two steps, about 1.2
            // s, rounding up to a multiple of 0.6.
            elapsed += StaggerRepeat;
        }
    }

    // Shared, unlit material for the line-based effects.
    public static Material LineMaterial
    {
        get
        {
            // The material is created on first use and cached, and if no listed shader is found it
            // stays null and is tried again next time.
            if (lineMaterial == null)
            {
                // Shaders are tried in order and the first one found is used.
                string[] shaders = { "Sprites/Default", "Legacy Shaders/Particles/Additive", "Particles/Standard Unlit" };
                for (int i = 0; i < shaders.Length; ++i)
                {
                    Shader shader = Shader.Find(shaders[i]);
                    if (shader == null)
                        continue;
                    lineMaterial = new Material(shader);
                    break;
                }
            }
            return lineMaterial;
        }
    }

    // A LineRenderer using the shared unlit material.
    public static LineRenderer CreateLine(Transform parent, string name, int points)
    {
        GameObject go = new GameObject(name);
        // Because the line uses world space, its positions ignore the parent's transform, and the
        // parent only governs lifetime and hierarchy.
        go.transform.SetParent(parent, false);

        LineRenderer line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        // Every point starts at the origin until the caller sets positions.
        line.positionCount = points;
        line.sharedMaterial = LineMaterial;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.numCapVertices = 2;
        return line;
    }

    /// <summary>
    /// This single buffer is shared by every overlap query here, so results must be used before
    /// another query runs.
    /// </summary>
    private static readonly Collider[] overlap = new Collider[128];
    private static readonly List<Character> enemies = new List<Character>();
    private static readonly List<Character> characters = new List<Character>();
    private static readonly RaycastHit[] rayHits = new RaycastHit[32];
    private static readonly HashSet<IDestructible> singleHit = new HashSet<IDestructible>();

    private const float BuildingReach = 1.8f;
    private const float StaggerRepeat = 0.6f;

    // Physics layers where characters live.
    private static int characterMask;
    /// <summary>
    /// The mask is computed on first use and cached, and a result of 0 would be looked up again on
    /// each access.
    /// </summary>
    private static int CharacterMask => characterMask != 0 ? characterMask : characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");

    private static Material lineMaterial;
}
