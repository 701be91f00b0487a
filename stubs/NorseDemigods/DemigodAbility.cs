// Stands in for the mod NorseDemigods' ability base: an ability of a demigod, cast with its hotkey
// when it is off cooldown and its energy cost can be paid. The cooldown is a status effect on the
// owner that lasts the ability's cooldown.
using BepInEx.Configuration;
using UnityEngine;

namespace NorseDemigods;

public abstract class DemigodAbility
{
    public enum AbilityType
    {
        A,
        B,
        C,
        D
    }

    public Player Owner;
    public string DisplayName;
    public AbilityParameters AbilityParameters;
    private StatusEffect AbilityCooldownStatusEffect;

    protected DemigodAbility(Player owner, string displayName, AbilityType type, float cooldown, int energyCost)
    {
        Owner = owner;
        DisplayName = displayName;
        AbilityParameters = new AbilityParameters { AbilityType = type, Cooldown = cooldown, EnergyCost = energyCost };
    }

    // True while a channelled or lasting ability runs; its key then stops it.
    public bool IsActive { get; protected set; }

    public bool IsOnCooldown => AbilityCooldownStatusEffect != null && Owner.GetSEMan().GetStatusEffects().Contains(AbilityCooldownStatusEffect);

    // C's key is A's while C is unbound, and D's is B's while D is unbound.
    public KeyboardShortcut Hotkey => AbilityParameters.AbilityType switch
    {
        AbilityType.A => Configs.HotkeyAbilityA.Value,
        AbilityType.C => Configs.HotkeyAbilityC.Value.MainKey != KeyCode.None ? Configs.HotkeyAbilityC.Value : Configs.HotkeyAbilityA.Value,
        AbilityType.D => Configs.HotkeyAbilityD.Value.MainKey != KeyCode.None ? Configs.HotkeyAbilityD.Value : Configs.HotkeyAbilityB.Value,
        _ => Configs.HotkeyAbilityB.Value
    };

    public string GetInputTooltip() => Hotkey.ToString();

    // A press stops a running ability, or casts: the energy is paid and the demigod skill rises.
    public void ProcessAbilityInput()
    {
        if (!Hotkey.IsDown())
        {
            return;
        }
        if (IsActive)
        {
            Stop(true);
            return;
        }
        if (!CanExecute(true))
        {
            return;
        }
        Owner.TryGetDemigodStatusEffect(out SE_Demigod demigod);
        demigod.RemoveEnergy(AbilityParameters.EnergyCost);
        demigod.RaiseSkill(NorseDemigods.Skill, 1f);
        Execute();
    }

    public virtual bool CanExecute(bool showMessage)
    {
        string why = IsOnCooldown ? DisplayName + " is not ready"
            : !Owner.TryGetDemigodStatusEffect(out SE_Demigod demigod) || demigod.Energy < AbilityParameters.EnergyCost ? "Not enough energy"
            : null;
        if (why != null && showMessage)
        {
            Owner.Message(MessageHud.MessageType.Center, why);
        }
        return why == null;
    }

    public abstract void Execute();

    public virtual void Stop(bool startCooldown)
    {
        IsActive = false;
        if (startCooldown)
        {
            StartCooldown();
        }
    }

    public virtual void Update(float dt)
    {
    }

    protected void StartCooldown()
    {
        StatusEffect cooldown = new StatusEffect { name = "Cooldown" + GetType().Name, m_name = DisplayName, m_ttl = AbilityParameters.Cooldown };
        AbilityCooldownStatusEffect = Owner.GetSEMan().AddStatusEffect(cooldown, true);
        AbilityCooldownStatusEffect.m_ttl = AbilityParameters.Cooldown;
    }
}

public class AbilityParameters
{
    public DemigodAbility.AbilityType AbilityType;
    public float Cooldown;
    public int EnergyCost;
}
