// Stands in for the mod NorseDemigods' abilities: the lightning strike, the tornado, restoration,
// the water sphere and the friendly necks.
using System.Collections.Generic;
using NorseDemigods.StatusEffects;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NorseDemigods.Abilities;

// Lightning from the sky onto the ground ahead of the owner, hurting enemies around it.
public class AbilityLightningStrike : DemigodAbility
{
    private const float Range = 8f;
    private const float Radius = 3f;
    private const float Damage = 40f;

    public AbilityLightningStrike(Player owner, AbilityType type) : base(owner, "Lightning Strike", type, 6f, 2)
    {
    }

    // A plain beam between the two points that is gone after 0.3 s.
    public static void CreateLightningBeamEffects(Vector3 from, Vector3 to)
    {
        GameObject beam = new GameObject("lightning_beam");
        LineRenderer line = beam.AddComponent<LineRenderer>();
        line.sharedMaterial = Combat.LineMaterial;
        line.positionCount = 2;
        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.startWidth = line.endWidth = 0.3f;
        Object.Destroy(beam, 0.3f);
    }

    public override void Execute()
    {
        Vector3 point = Owner.transform.position + Owner.transform.forward * Range;
        CreateLightningBeamEffects(point + Vector3.up * 30f, point);
        Helper.DestroyFx(Helper.SpawnGameObject(Resources.FxLightningHit, point, Quaternion.identity));
        Helper.PlaySoundEffect(Resources.SfxThunder, point);
        Helper.DamageAround(Owner, point, Radius, new HitData.DamageTypes { m_lightning = Damage * Helper.GetDamageModifier(Owner) });
        StartCooldown();
    }
}

// A funnel that travels along the owner's facing and batters the enemies at its base until its
// life runs out.
public class AbilityTornado : DemigodAbility
{
    private const float FunnelHeight = 9f; // the funnel's transform sits this high above its base
    private const float Radius = 4f;
    private const float TickInterval = 0.5f;
    private const float Damage = 12f;

    private GameObject tornadoFx;
    private Vector3 direction;
    private float speed;
    private float lifeTimer;
    private float tickTimer;

    public AbilityTornado(Player owner, AbilityType type) : base(owner, "Tornado", type, 20f, 3)
    {
    }

    public override void Execute()
    {
        if (tornadoFx != null)
        {
            Helper.Remove(tornadoFx);
        }
        direction = Owner.transform.forward;
        direction.y = 0f;
        direction.Normalize();
        speed = 6f;
        lifeTimer = 8f;
        tickTimer = TickInterval;
        tornadoFx = Helper.SpawnGameObject(Resources.FxTornado, Owner.transform.position + direction * 3f + Vector3.up * FunnelHeight, Quaternion.identity);
        StartCooldown();
    }

    public float GetDamagePerTick(float factor = 1f) => Damage * Helper.GetDamageModifier(Owner) * factor;

    public override void Update(float dt)
    {
        if (tornadoFx == null)
        {
            return;
        }
        lifeTimer -= dt;
        if (lifeTimer <= 0f)
        {
            Helper.Remove(tornadoFx);
            tornadoFx = null;
            return;
        }
        tornadoFx.transform.position += direction * speed * dt;
        tickTimer -= dt;
        if (tickTimer > 0f)
        {
            return;
        }
        tickTimer += TickInterval;
        Helper.DamageAround(Owner, tornadoFx.transform.position + Vector3.down * FunnelHeight, Radius, new HitData.DamageTypes { m_blunt = GetDamagePerTick() });
    }
}

// A channel that heals the owner while it lasts; its key, or the end of its time, stops it.
public class AbilityRestoration : DemigodAbility
{
    private const float Duration = 6f;
    private const float HealPerSecond = 8f;

    private float channelled;

    public AbilityRestoration(Player owner, AbilityType type) : base(owner, "Restoration", type, 30f, 2)
    {
    }

    public override void Execute()
    {
        IsActive = true;
        channelled = 0f;
        Helper.PlaySoundEffect(Resources.SfxHealing, Owner.transform);
    }

    public override void Update(float dt)
    {
        if (!IsActive)
        {
            return;
        }
        channelled += dt;
        Owner.Heal(HealPerSecond * Helper.GetDamageModifier(Owner) * dt, false);
        if (channelled >= Duration)
        {
            Stop(true);
        }
    }

    // Declared here, so that a patch of this ability's Stop reaches it alone.
    public override void Stop(bool startCooldown)
    {
        base.Stop(startCooldown);
    }
}

// A sphere of water around the owner for a while.
public class AbilityWaterSphere : DemigodAbility
{
    private const float Duration = 8f;

    private GameObject sphere;
    private float lasted;

    public AbilityWaterSphere(Player owner, AbilityType type) : base(owner, "Water Sphere", type, 25f, 3)
    {
    }

    // Declared here, so that a patch of this ability's CanExecute reaches it alone.
    public override bool CanExecute(bool showMessage)
    {
        return base.CanExecute(showMessage);
    }

    public override void Execute()
    {
        IsActive = true;
        lasted = 0f;
        sphere = new GameObject("water_sphere");
        sphere.transform.SetParent(Owner.transform, false);
        sphere.transform.localPosition = Vector3.up;
        Helper.PlaySoundEffect(Resources.SfxWater, Owner.transform);
    }

    public override void Update(float dt)
    {
        if (IsActive && (lasted += dt) >= Duration)
        {
            Stop(true);
        }
    }

    public override void Stop(bool startCooldown)
    {
        if (sphere != null)
        {
            Object.Destroy(sphere);
        }
        sphere = null;
        base.Stop(startCooldown);
    }
}

// Friendly necks that follow the owner until they are recalled or all dead.
public class AbilityNeck : DemigodAbility
{
    private const int Count = 2;

    public List<Character> NeckCharacters = new List<Character>();

    public AbilityNeck(Player owner, AbilityType type) : base(owner, "Necks", type, 10f, 2)
    {
    }

    public override bool CanExecute(bool showMessage)
    {
        return base.CanExecute(showMessage) && ZNetScene.instance != null && ZNetScene.instance.GetPrefab("Neck_Friendly") != null;
    }

    public override void Execute()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Neck_Friendly");
        for (int i = 0; i < Count; i++)
        {
            Vector3 at = Owner.transform.position + Quaternion.Euler(0f, 360f * i / Count, 0f) * Owner.transform.forward * 2f;
            GameObject neck = Object.Instantiate(prefab, at, Owner.transform.rotation);
            neck.GetComponent<WorkerAI>().Master = Owner;
            NeckCharacters.Add(neck.GetComponent<Character>());
        }
        IsActive = true;
    }

    public override void Update(float dt)
    {
        NeckCharacters.RemoveAll(neck => neck == null || neck.IsDead());
        if (IsActive && NeckCharacters.Count == 0)
        {
            Stop(true);
        }
    }

    public override void Stop(bool startCooldown)
    {
        DestroyNecks();
        base.Stop(startCooldown);
    }

    public void DestroyNecks()
    {
        foreach (Character neck in NeckCharacters)
        {
            if (neck != null)
            {
                SE_Minion.DestroyCreature(neck, true, false);
            }
        }
        NeckCharacters.Clear();
    }
}
