// Stands in for the mod NorseDemigods' demigod: the component on a player who follows a god, with
// that god's abilities and attributes, ticked each frame for the local player.
using System;
using System.Collections.Generic;
using NorseDemigods.Abilities;
using NorseDemigods.Attributes;
using UnityEngine;
using AbilityType = NorseDemigods.DemigodAbility.AbilityType;

namespace NorseDemigods;

public class Demigod : MonoBehaviour
{
    public string DemigodName;
    public Dictionary<Type, DemigodAbility> Abilities = new Dictionary<Type, DemigodAbility>();
    public Dictionary<Type, DemigodAttribute> Attributes = new Dictionary<Type, DemigodAttribute>();
    private Player player;

    // Stand-in API for the host: the player follows the god ("Thor", "Brokkr", "Njord" or "Kvasir"),
    // with the god's abilities and the demigod status effect; a former god's abilities are stopped.
    public static Demigod Become(Player player, string godName)
    {
        Demigod god = player.GetComponent<Demigod>();
        if (god == null)
        {
            god = player.gameObject.AddComponent<Demigod>();
        }
        foreach (DemigodAbility old in god.Abilities.Values)
        {
            old.Stop(false);
        }
        god.Abilities.Clear();
        god.Attributes.Clear();
        god.DemigodName = godName;
        god.player = player;
        switch (godName)
        {
            case "Thor":
                god.Add(new AbilityLightningStrike(player, AbilityType.A));
                god.Add(new AbilityTornado(player, AbilityType.B));
                god.Add(new AbilityRestoration(player, AbilityType.C));
                break;
            case "Brokkr":
                god.Add(new AbilityLightningStrike(player, AbilityType.A));
                break;
            case "Njord":
                god.Add(new AbilityTornado(player, AbilityType.A));
                god.Add(new AbilityRestoration(player, AbilityType.B));
                god.Add(new AbilityWaterSphere(player, AbilityType.C));
                god.Add(new AbilityNeck(player, AbilityType.D));
                break;
            case "Kvasir":
                god.Add(new AbilityNeck(player, AbilityType.A));
                god.Attributes[typeof(AttributeHareLegs)] = new AttributeHareLegs { Owner = player };
                break;
            default:
                throw new ArgumentException("No god named " + godName);
        }
        player.GetSEMan().AddStatusEffect(new SE_Demigod { name = "SE_Demigod", m_name = "Demigod" });
        return god;
    }

    private void Add(DemigodAbility ability) => Abilities[ability.GetType()] = ability;

    private void Update()
    {
        if (player != Player.m_localPlayer || player.IsDead())
        {
            return;
        }
        float dt = Time.deltaTime;
        foreach (DemigodAbility ability in Abilities.Values)
        {
            ability.ProcessAbilityInput();
            ability.Update(dt);
        }
        foreach (DemigodAttribute attribute in Attributes.Values)
        {
            attribute.Update(dt);
        }
    }
}
