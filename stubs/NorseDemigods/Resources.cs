// Stands in for the mod NorseDemigods' assets: its sounds (short silent clips, made once) and its
// effect prefabs (plain objects under an inactive root, so they don't run, made again after the
// engine has been reset), the cache of its lightning prefab and the material of its line effects.
using System.Collections.Generic;
using NorseDemigods.Controllers;
using UnityEngine;

namespace NorseDemigods;

public static class Resources
{
    private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    private static GameObject root;

    public static readonly AudioClip SfxBirdsFlapping = Clip(nameof(SfxBirdsFlapping));
    public static readonly AudioClip SfxBlink = Clip(nameof(SfxBlink));
    public static readonly AudioClip SfxCharging1 = Clip(nameof(SfxCharging1));
    public static readonly AudioClip SfxCharm = Clip(nameof(SfxCharm));
    public static readonly AudioClip SfxDash1 = Clip(nameof(SfxDash1));
    public static readonly AudioClip SfxDecay1 = Clip(nameof(SfxDecay1));
    public static readonly AudioClip SfxDeepBlast = Clip(nameof(SfxDeepBlast));
    public static readonly AudioClip SfxDisenchant = Clip(nameof(SfxDisenchant));
    public static readonly AudioClip SfxDramaticImpact = Clip(nameof(SfxDramaticImpact));
    public static readonly AudioClip SfxElectricity = Clip(nameof(SfxElectricity));
    public static readonly AudioClip SfxEnchant = Clip(nameof(SfxEnchant));
    public static readonly AudioClip SfxEnergyBeam = Clip(nameof(SfxEnergyBeam));
    public static readonly AudioClip SfxEnergyBlast = Clip(nameof(SfxEnergyBlast));
    public static readonly AudioClip SfxEnergyChanneling = Clip(nameof(SfxEnergyChanneling));
    public static readonly AudioClip SfxFireBurst = Clip(nameof(SfxFireBurst));
    public static readonly AudioClip SfxFireballWoosh1 = Clip(nameof(SfxFireballWoosh1));
    public static readonly AudioClip SfxFireballWoosh2 = Clip(nameof(SfxFireballWoosh2));
    public static readonly AudioClip SfxFrostNovaCharge = Clip(nameof(SfxFrostNovaCharge));
    public static readonly AudioClip SfxGlass = Clip(nameof(SfxGlass));
    public static readonly AudioClip SfxHarpLoop = Clip(nameof(SfxHarpLoop));
    public static readonly AudioClip SfxHarpStrike1 = Clip(nameof(SfxHarpStrike1));
    public static readonly AudioClip SfxHarpStrike2 = Clip(nameof(SfxHarpStrike2));
    public static readonly AudioClip SfxHealing = Clip(nameof(SfxHealing));
    public static readonly AudioClip SfxHeavyImpact = Clip(nameof(SfxHeavyImpact));
    public static readonly AudioClip SfxHolyConjuration = Clip(nameof(SfxHolyConjuration));
    public static readonly AudioClip SfxHolyStrike = Clip(nameof(SfxHolyStrike));
    public static readonly AudioClip SfxImpact1 = Clip(nameof(SfxImpact1));
    public static readonly AudioClip SfxImpact2 = Clip(nameof(SfxImpact2));
    public static readonly AudioClip SfxImpact3 = Clip(nameof(SfxImpact3));
    public static readonly AudioClip SfxLightning = Clip(nameof(SfxLightning));
    public static readonly AudioClip SfxLightningStart = Clip(nameof(SfxLightningStart));
    public static readonly AudioClip SfxPlasmaCharge = Clip(nameof(SfxPlasmaCharge));
    public static readonly AudioClip SfxPlasmaWoosh = Clip(nameof(SfxPlasmaWoosh));
    public static readonly AudioClip SfxPullForward = Clip(nameof(SfxPullForward));
    public static readonly AudioClip SfxPullUpwards = Clip(nameof(SfxPullUpwards));
    public static readonly AudioClip SfxRocks = Clip(nameof(SfxRocks));
    public static readonly AudioClip SfxTelekinesisLoop = Clip(nameof(SfxTelekinesisLoop));
    public static readonly AudioClip SfxTexturedImpact = Clip(nameof(SfxTexturedImpact));
    public static readonly AudioClip SfxThunder = Clip(nameof(SfxThunder));
    public static readonly AudioClip SfxThunderImpact = Clip(nameof(SfxThunderImpact));
    public static readonly AudioClip SfxTornado = Clip(nameof(SfxTornado));
    public static readonly AudioClip SfxTreeEnergy = Clip(nameof(SfxTreeEnergy));
    public static readonly AudioClip SfxWater = Clip(nameof(SfxWater));
    public static readonly AudioClip SfxWaterSplash = Clip(nameof(SfxWaterSplash));
    public static readonly AudioClip SfxWaveExplosion = Clip(nameof(SfxWaveExplosion));
    public static readonly AudioClip SfxWhirlwind = Clip(nameof(SfxWhirlwind));
    public static readonly AudioClip SfxWind = Clip(nameof(SfxWind));
    public static readonly AudioClip SfxWindBreeze = Clip(nameof(SfxWindBreeze));
    public static readonly AudioClip SfxWindMagic = Clip(nameof(SfxWindMagic));
    public static readonly AudioClip SfxWindMystic = Clip(nameof(SfxWindMystic));
    public static readonly AudioClip SfxWispSpawn = Clip(nameof(SfxWispSpawn));
    public static readonly AudioClip SfxWoosh1 = Clip(nameof(SfxWoosh1));
    public static readonly AudioClip SfxWoosh2 = Clip(nameof(SfxWoosh2));
    public static readonly AudioClip SfxWoosh3 = Clip(nameof(SfxWoosh3));
    public static readonly AudioClip SfxWoosh4 = Clip(nameof(SfxWoosh4));
    public static readonly AudioClip SfxWoosh5 = Clip(nameof(SfxWoosh5));
    public static readonly AudioClip SfxWooshCharging = Clip(nameof(SfxWooshCharging));

    public static GameObject FxDashTrailBlueSmallOffline => Prefab(nameof(FxDashTrailBlueSmallOffline));
    public static GameObject FxLightningHit => Prefab(nameof(FxLightningHit));
    public static GameObject FxMistAura => Prefab(nameof(FxMistAura));
    public static GameObject FxStoneHit => Prefab(nameof(FxStoneHit));
    public static GameObject FxWaterImpact => Prefab(nameof(FxWaterImpact));

    // The funnel is networked (its copies are found through ZNetScene) and hums.
    public static GameObject FxTornado
    {
        get
        {
            GameObject funnel = Prefab(nameof(FxTornado));
            if (funnel.GetComponent<ZNetView>() == null)
            {
                funnel.AddComponent<ZNetView>();
                AudioSource hum = funnel.AddComponent<AudioSource>();
                hum.clip = SfxTornado;
                hum.loop = true;
                funnel.AddComponent<AudioPlayer>();
            }
            return funnel;
        }
    }

    // A tenth of a second of silence.
    private static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

    internal static GameObject Prefab(string name)
    {
        if (root == null)
        {
            root = new GameObject("_NorseDemigodsPrefabs");
            root.SetActive(false);
            prefabs.Clear();
        }
        if (!prefabs.TryGetValue(name, out GameObject prefab))
        {
            prefab = prefabs[name] = new GameObject(name);
            prefab.transform.SetParent(root.transform, false);
        }
        return prefab;
    }
}

public static class Cache
{
    public static GameObject FxLightningWithoutSoundOffline;
}

public static class Combat
{
    public static Material LineMaterial { get; } = new Material(Shader.Find("Sprites/Default")) { name = "line" };
}
