// Stands in for the mod NorseDemigods' demigod status effect: the energy pool that abilities spend
// (full at the start, one point back every few seconds) and the way to the demigod skill, which
// each hit the demigod lands on an enemy raises.
using HarmonyLib;

namespace NorseDemigods;

public class SE_Demigod : StatusEffect
{
    private const float RegenInterval = 3f;

    public Player Owner;
    public int MaxEnergy = 10;
    private float regenTimer;

    public int Energy { get; private set; }

    public override void Setup(Character character)
    {
        base.Setup(character);
        Owner = character as Player;
        Energy = MaxEnergy;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        regenTimer += dt;
        if (regenTimer < RegenInterval)
        {
            return;
        }
        regenTimer -= RegenInterval;
        if (Energy < MaxEnergy)
        {
            AddEnergy(1);
        }
    }

    public void AddEnergy(int amount)
    {
        Energy = System.Math.Min(MaxEnergy, Energy + amount);
    }

    public void RemoveEnergy(int amount)
    {
        Energy = System.Math.Max(0, Energy - amount);
    }

    public void RaiseSkill(Skills.SkillType skillType, float value)
    {
        Owner.RaiseSkill(skillType, value);
    }
}

// A hit on a living enemy raises its demigod attacker's skill as it is dealt.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class DemigodHitSkill
{
    private static void Prefix(Character __instance, HitData hit)
    {
        if (hit.GetAttacker() is Player attacker && !__instance.IsDead() && BaseAI.IsEnemy(attacker, __instance)
            && attacker.TryGetDemigodStatusEffect(out SE_Demigod demigod))
        {
            demigod.RaiseSkill(NorseDemigods.Skill, 1f);
        }
    }
}
