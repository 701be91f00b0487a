/*
 * Runs as a BepInEx plugin. Awake binds every ability setting to static config entries. Only when
 * the plugin under MaxAxeGuid is loaded does it go on to reach into that plugin by reflection: it
 * swaps two of its settings for memory-only entries, takes its returnables list, throw key and
 * forced-throw flag, and applies this assembly's Harmony patches. Update ticks three systems every
 * frame and, four times a second, turns those two settings on or off by the local player's god. A
 * Game.Start postfix registers each feature's RPCs, OnGUI draws the overlays, and static helpers
 * offer god lookups, key checks, the live throw key and a forced throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
  /// <summary>
  /// BepInProcess limits loading to a process named valheim.exe. The soft dependencies don't
  /// require those plugins to be installed. When they are, BepInEx loads this one after them, which
  /// is what lets Awake find the MaxAxeGuid entry already present in Chainloader.PluginInfos.
  /// </summary>
  [BepInPlugin(Guid, "Lore Accurate Demigods", Version)]
  [BepInProcess("valheim.exe")]
  [BepInDependency(MaxAxeGuid, BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency(NorseDemigodsGuid, BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency(Jotunn.Main.ModGuid,
      BepInDependency.DependencyFlags.SoftDependency)]
  public class Plugin : BaseUnityPlugin
  {
    /// <summary>
    /// Serves as the BepInEx plugin id and as the Harmony instance id in Awake. BepInEx also names
    /// this plugin's .cfg file after it, so changing it starts a fresh config file and saved
    /// settings would not carry over.
    /// </summary>
    internal const string Guid = "LoreAccurateDemigods";
    /// <summary>
    /// Looked up in Chainloader.PluginInfos in Awake. Every reflection step into that plugin, and
    /// so every Harmony patch in this assembly, depends on this exact id matching.
    /// </summary>
    private const string MaxAxeGuid = "neobotics.valheim_mod.maxaxe";
    /// <summary>
    /// Only used in the soft dependency attribute, which orders loading. The NorseDemigods types
    /// themselves are referenced directly, as in DemigodLevel.
    /// </summary>
    private const string NorseDemigodsGuid = "NorseDemigods";

    /// <summary>
    /// Passed to BepInPlugin, which BepInEx parses as a dotted version number, so it must keep that
    /// numeric form.
    /// </summary>
    internal const string Version = "1.9.21";

    /// <summary>
    /// These strings do double duty: they name config sections in Awake and are what god names are
    /// compared against. Update compares Thor, Brokkr and Njord with GodName's result. Renaming one
    /// moves its saved settings to a new, empty section and stops that god from matching. Brokkr is
    /// only used as a god name and has no section of its own.
    /// </summary>
    internal const string Thor = "Thor";
    internal const string Brokkr = "Brokkr";
    internal const string Njord = "Njord";
    internal const string Kvasir = "Kvasir";

    /// <summary>
    /// Every entry below is null until Awake binds it, so reading Value from a static initializer,
    /// or from anything that runs before Awake, throws. After binding, each holds a live value:
    /// code reading .Value sees any change made through the entry at once.
    /// </summary>
    internal static ConfigEntry<float> HoldTime;
    internal static ConfigEntry<float> FlightStartSpeed;
    internal static ConfigEntry<float> MjolnirRecallMaxTime;
    internal static ConfigEntry<float> PinDamagePercent;
    internal static ConfigEntry<float> PinMinDamage;
    internal static ConfigEntry<float> PinPlayerDamagePercent;
    internal static ConfigEntry<bool> ThorBulkEnabled;
    internal static ConfigEntry<float> ThorShoulderBulk;
    internal static ConfigEntry<float> ThorShoulderWidth;
    internal static ConfigEntry<float> ThorArmThickness;
    internal static ConfigEntry<float> ThorForearmThickness;
    internal static ConfigEntry<float> GauntletDamage;
    internal static ConfigEntry<float> GauntletDamagePerLevel;
    internal static ConfigEntry<float> FlightEndSpeed;
    internal static ConfigEntry<float> FlightSlowdownTime;
    internal static ConfigEntry<float> EnergyDrainInterval;
    internal static ConfigEntry<float> MinSpinTime;
    internal static ConfigEntry<int> MaxFlightEnergy;
    internal static ConfigEntry<float> MaxSpinSpeed;
    internal static ConfigEntry<Vector3> SpinAxis;
    internal static ConfigEntry<float> SparkScale;
    internal static ConfigEntry<float> ArcLength;
    internal static ConfigEntry<float> ArcWidth;
    internal static ConfigEntry<float> RamDamage;
    internal static ConfigEntry<float> RamStunTime;
    internal static ConfigEntry<float> RamFlightBonus;
    internal static ConfigEntry<float> StormChance;
    internal static ConfigEntry<float> StormRollInterval;
    internal static ConfigEntry<float> StormFlightTime;
    internal static ConfigEntry<float> StormSpeedMultiplier;
    internal static ConfigEntry<float> StormEnvironmentDamage;
    internal static ConfigEntry<float> StormBoltDamage;
    internal static ConfigEntry<float> StormBoltRadius;
    internal static ConfigEntry<int> ReturnMaxTargets;
    internal static ConfigEntry<float> ReturnDamageFactor;
    internal static ConfigEntry<float> ReturnStunTime;
    internal static ConfigEntry<float> CaneDomeRadius;
    internal static ConfigEntry<float> HugMaxHealth;
    internal static ConfigEntry<float> HugMaxHealthPerLevel;
    internal static ConfigEntry<float> HugMaxSize;
    internal static ConfigEntry<float> HugMaxSizePerLevel;
    internal static ConfigEntry<float> HugFlightTime;
    internal static ConfigEntry<float> HugFlightSpeed;
    internal static ConfigEntry<float> HugUppercutFactor;
    internal static ConfigEntry<float> HugLaunchSpeed;
    internal static ConfigEntry<float> HugStunTime;
    internal static ConfigEntry<float> RiderRange;
    internal static ConfigEntry<float> TentacleCooldown;
    internal static ConfigEntry<float> TentacleDamage;
    internal static ConfigEntry<float> TentacleStunTime;
    internal static ConfigEntry<float> TentacleAreaDamage;
    internal static ConfigEntry<float> TentacleDamagePerLevel;
    internal static ConfigEntry<float> VolleyCooldown;
    internal static ConfigEntry<int> VolleyArrows;
    internal static ConfigEntry<float> VolleyArrowDamage;
    internal static ConfigEntry<float> VolleyArrowDamagePerLevel;
    internal static ConfigEntry<float> PhaseDuration;
    internal static ConfigEntry<float> PhaseCooldown;
    internal static ConfigEntry<float> PhaseSpeedBonus;
    internal static ConfigEntry<float> PossessRange;
    internal static ConfigEntry<float> PossessMaxHealth;
    internal static ConfigEntry<float> PossessCreatureTime;
    internal static ConfigEntry<float> PossessPlayerTime;
    internal static ConfigEntry<float> PossessExitDamage;
    internal static ConfigEntry<float> StaminaPortion;
    internal static ConfigEntry<float> SphereCooldown;
    internal static ConfigEntry<float> SphereDamage;
    internal static ConfigEntry<float> SphereRadius;
    internal static ConfigEntry<float> LeapChargeTime;
    internal static ConfigEntry<float> LeapForwardSpeed;
    internal static ConfigEntry<float> LeapUpSpeed;
    internal static ConfigEntry<float> LandSlamRadius;
    internal static ConfigEntry<float> LandSlamDamage;
    internal static ConfigEntry<float> WaveHeight;
    internal static ConfigEntry<float> RisingRadius;
    internal static ConfigEntry<int> RisingSpots;
    internal static ConfigEntry<float> RisingTime;
    internal static ConfigEntry<float> RisingMaxHeight;
    internal static ConfigEntry<float> RisingBurstRadius;
    internal static ConfigEntry<float> RisingStunTime;
    internal static ConfigEntry<float> WavePush;
    internal static ConfigEntry<float> WaveDoubleCostAfter;
    internal static ConfigEntry<float> WaveXpPerEnergy;
    internal static ConfigEntry<float> TentacleShieldReduction;
    internal static ConfigEntry<float> TentacleShieldBroken;
    internal static ConfigEntry<float> TentacleSweepDamage;
    internal static ConfigEntry<float> TentacleSweepCooldown;
    internal static ConfigEntry<float> TentacleFrostBonus;
    internal static ConfigEntry<float> TentacleFrostCooldown;
    internal static ConfigEntry<bool> AbilityHudEnabled;
    internal static ConfigEntry<float> AbilityHudScale;
    internal static ConfigEntry<float> AbilityHudOffsetX;
    internal static ConfigEntry<float> AbilityHudOffsetY;
    internal static ConfigEntry<bool> AbilityHudAvoidHints;
    internal static ConfigEntry<float> WaterTornadoBonus;
    internal static ConfigEntry<float> WaterTornadoCooldown;
    internal static ConfigEntry<float> ShockwaveRadius;
    internal static ConfigEntry<float> ShockwaveStunTime;
    internal static ConfigEntry<float> DiveDepth;
    internal static ConfigEntry<float> WaterWalkTime;
    internal static ConfigEntry<KeyboardShortcut> WorldEaterKey;
    internal static ConfigEntry<float> EyeBeamCooldown;
    internal static ConfigEntry<float> EyeSlamDamage;
    internal static ConfigEntry<float> EyeSlamDamagePerLevel;
    internal static ConfigEntry<float> SerpentCooldown;
    internal static ConfigEntry<float> SerpentDamage;
    internal static ConfigEntry<float> SerpentDamagePerLevel;
    internal static ConfigEntry<float> SerpentPoison;
    internal static ConfigEntry<float> SerpentSlow;
    internal static ConfigEntry<KeyboardShortcut> BarkKey;
    internal static ConfigEntry<float> BarkCooldown;
    internal static ConfigEntry<float> BarkStabDamage;
    internal static ConfigEntry<float> EarthBallCooldown;
    internal static ConfigEntry<float> ThroneSitDrop;
    internal static ConfigEntry<float> EarthBallDuration;
    internal static ConfigEntry<float> EarthBallHealth;
    internal static ConfigEntry<float> EarthBallSpeedPerLevel;
    internal static ConfigEntry<float> EarthBallArmor;
    internal static ConfigEntry<float> EarthBallArmorPerLevel;
    internal static ConfigEntry<float> EarthBallRamDamage;
    internal static ConfigEntry<float> EarthBallRamDamagePerLevel;
    internal static ConfigEntry<float> EarthBallSmashDamage;
    internal static ConfigEntry<float> EarthBallCrashWear;
    internal static ConfigEntry<float> EarthBallRamWear;
    internal static ConfigEntry<KeyboardShortcut> RayKey;
    internal static ConfigEntry<float> RayCooldown;
    internal static ConfigEntry<float> RayCrashCooldown;
    internal static ConfigEntry<int> RaySummonEnergy;
    internal static ConfigEntry<float> RayWaterSpeed;
    internal static ConfigEntry<float> RayBoostSpeed;
    internal static ConfigEntry<float> RayLandSpeed;
    internal static ConfigEntry<float> RayLandStamina;
    internal static ConfigEntry<float> RaySpeedPerLevel;
    internal static ConfigEntry<float> RayLeapMaxSpeed;
    internal static ConfigEntry<KeyboardShortcut> HiveKey;
    internal static ConfigEntry<float> HiveCooldown;
    internal static ConfigEntry<float> SwarmDuration;
    internal static ConfigEntry<float> SwarmSpeed;
    internal static ConfigEntry<float> SwarmDamage;
    internal static ConfigEntry<float> SwarmPoison;
    internal static ConfigEntry<float> SwarmHitCost;
    internal static ConfigEntry<float> SwarmSprint;
    internal static ConfigEntry<float> ChariotDashInterval;
    internal static ConfigEntry<float> ChariotDashPerEnergy;
    internal static ConfigEntry<float> ChariotTakeoffSeconds;
    internal static ConfigEntry<float> ChariotTakeoffSpeed;
    internal static ConfigEntry<float> ChariotTakeoffTurn;
    internal static ConfigEntry<float> RootBeastTime;
    internal static ConfigEntry<float> RootBeastHealth;
    internal static ConfigEntry<float> RootBeastArmor;
    internal static ConfigEntry<float> RootBeastPerLevel;
    internal static ConfigEntry<float> RootBeastDamage;
    internal static ConfigEntry<float> WaterWalkSpeed;
    internal static ConfigEntry<float> WaterWalkHeight;
    internal static ConfigEntry<float> TornadoHoldTime;
    internal static ConfigEntry<float> TornadoRideExtraTime;
    internal static ConfigEntry<float> TornadoRideSpeedBonus;
    internal static ConfigEntry<float> TornadoRideCooldown;
    internal static ConfigEntry<float> TornadoRideHeight;
    internal static ConfigEntry<float> TornadoCameraDistance;
    internal static ConfigEntry<float> GrabDuration;
    internal static ConfigEntry<float> GrabCooldown;
    internal static ConfigEntry<float> RuneDamage;
    internal static ConfigEntry<float> RuneStunTime;
    internal static ConfigEntry<float> RuneHeal;
    internal static ConfigEntry<float> RuneStamina;
    internal static ConfigEntry<float> RuneRange;
    internal static ConfigEntry<float> BeamDamage;
    internal static ConfigEntry<float> BeamDamagePerLevel;
    internal static ConfigEntry<float> OrbDamage;
    internal static ConfigEntry<float> OrbDamagePerLevel;
    internal static ConfigEntry<float> OrbRadius;
    internal static ConfigEntry<float> OrbEnvironmentDamage;
    internal static ConfigEntry<float> CaneWalkSpeed;
    internal static ConfigEntry<float> PartLength;
    internal static ConfigEntry<float> PartWidth;
    internal static ConfigEntry<float> PartDuration;
    internal static ConfigEntry<int> PartMax;
    internal static ConfigEntry<float> StormDuration;
    internal static ConfigEntry<float> StormCooldown;
    internal static ConfigEntry<float> IceRadius;
    internal static ConfigEntry<float> IceDuration;
    internal static ConfigEntry<float> IceCooldown;
    internal static ConfigEntry<float> IceFreezeTime;
    internal static ConfigEntry<float> ClimbSpeed;
    internal static ConfigEntry<float> ClimbBowStaminaDrain;
    internal static ConfigEntry<float> DisguiseCastTime;
    internal static ConfigEntry<float> DisguiseCooldown;
    internal static ConfigEntry<float> SkyArrowFlightTime;
    /// <summary>
    /// Here it is only read through Balance, never directly, so callers get it already multiplied
    /// by AbilityDamage.
    /// </summary>
    internal static ConfigEntry<float> DamageBalance;
    /// <summary>
    /// Fixed factor folded into Balance on top of the user's DamageBalance. It is a constant and
    /// has no config entry.
    /// </summary>
    internal const float AbilityDamage = 0.9f;
    internal static ConfigEntry<float> GatorHealth;
    internal static ConfigEntry<float> GatorHealthPerLevel;
    internal static ConfigEntry<float> GatorBiteDamage;
    internal static ConfigEntry<float> GatorBiteDamagePerLevel;
    internal static ConfigEntry<float> GatorGrabDamage;
    internal static ConfigEntry<float> GatorGrabDamagePerLevel;
    internal static ConfigEntry<float> GatorGrabCooldown;
    internal static ConfigEntry<float> SkyArrowCooldown;
    internal static ConfigEntry<int> SkyRainXpTargets;
    internal static ConfigEntry<float> SkyRainXpShare;
    internal static ConfigEntry<float> SkyRainRadius;
    internal static ConfigEntry<float> SkyRainDamage;
    internal static ConfigEntry<float> SkyRainDamagePerLevel;
    internal static ConfigEntry<float> IceSlow;
    internal static ConfigEntry<float> IceSlowTime;
    internal static ConfigEntry<float> LightningStunRadius;
    internal static ConfigEntry<float> LightningStunTime;
    internal static ConfigEntry<float> LightningDamage;
    /// <summary>
    /// Set first thing in Awake so Log works from then on.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// The throw plugin's own list object, read by reflection rather than copied, so the names
    /// AddClubs adds land in that same object. It stays null when that plugin is absent, when setup
    /// failed before the read, or when the field holds something other than a List&lt;string&gt;.
    /// In each of those cases AddClubs does nothing.
    /// </summary>
    static List<string> returnables;
    /// <summary>
    /// Created by the first OverrideServerBool call and shared by both overrides. SaveOnConfigSet
    /// is off, so setting values on its entries writes nothing.
    /// </summary>
    static ConfigFile memoryOnly;
    /// <summary>
    /// Time.time thresholds. Both start at 0, so the first GetThrowKey and the first throttled
    /// Update pass read at once.
    /// </summary>
    static float nextThrowKeyRead;
    static float nextGodCheck;
    /// <summary>
    /// The memory-only entries now installed in the throw plugin's Cfg fields, which Update flips.
    /// returnEnabled stays null whenever Awake stopped before assigning it, and Update's guard
    /// relies on that.
    /// </summary>
    static ConfigEntry<bool> returnEnabled;
    static ConfigEntry<bool> twoHandedEnabled;
    /// <summary>
    /// The throw plugin's key object itself. ThrowOneKey_Prefix compares against this exact
    /// reference to pick it out from every other instance of its type.
    /// </summary>
    static object throwOneKey;
    /// <summary>
    /// Property that yields that key object's ConfigEntry. It is null without the plugin, and
    /// GetThrowKey then keeps the default key.
    /// </summary>
    static PropertyInfo throwOneKeyEntry;
    /// <summary>
    /// Static field of the throw plugin's main type, kept as FieldInfo so Throw can write it each
    /// time rather than once.
    /// </summary>
    static FieldInfo forceThrowingAttack;
    /// <summary>
    /// Last throw key read by GetThrowKey. It is T until a read succeeds, and stays T whenever the
    /// plugin is absent.
    /// </summary>
    static KeyboardShortcut throwKey = new KeyboardShortcut(KeyCode.T);

    /// <summary>
    /// Null-conditional on Instance, so a message logged before Awake assigns Instance is dropped
    /// without error.
    /// </summary>
    internal static void Log(string message)
    {
      Instance?.Logger.LogInfo(message);
    }

    /// <summary>
    /// A null player gives level 0, so per-level formulas fall back to their base values. Otherwise
    /// it reads the player's demigod skill through NorseDemigods.Instance, so that singleton must
    /// exist by the time this is called.
    /// </summary>
    internal static float DemigodLevel(Player player)
    {
      return player == null
          ? 0.0f
          : (float)player.GetSkillLevel(
              NorseDemigods.NorseDemigods.Instance.SkillDemigod);
    }

    /// <summary>
    /// Combined damage factor: the user setting times the fixed AbilityDamage. With the defaults,
    /// 0.87 × 0.9 = 0.783, so a base of 100 comes out as 78.3 wherever a caller applies this
    /// factor. Setting DamageBalance to 1 still leaves the 0.9.
    /// </summary>
    internal static float Balance { get { return DamageBalance.Value * AbilityDamage; } }

    /// <summary>
    /// True only when ZNet exists and reports a dedicated server. Before ZNet.instance exists it
    /// returns false, so early callers are treated as not headless.
    /// </summary>
    internal static bool Headless
    {
      get { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
    }

    /// <summary>
    /// Order matters here. Instance is set before anything can log, and every entry is bound before
    /// the Rebalance calls read them. The reflection block comes last and can stop early.
    /// </summary>
    void Awake()
    {
      // Turns off Unity's layout pass before OnGUI, so nothing drawn from OnGUI (CooldownHud,
      // ThorTree, KvasirEarthBall, KvasirHive) may use GUILayout.
      useGUILayout = false;
      Instance = this;
      Loc.Register();
      // Config.Bind returns the value saved under this section and key if the file has one,
      // otherwise the default. The description is only text for users. The key, not the field
      // name, identifies the setting on disk, so renaming a key loses the value saved under it.
      HoldTime = Config.Bind(
          Thor, "HoldTime", 0.35f,
          "Seconds the throw key must be held before the hammer starts spinning. A shorter press is a normal throw.");
      // Bound under General rather than a god's section, because it scales every added ability
      // rather than one god's.
      DamageBalance = Config.Bind("General", "DamageBalance", 0.87f,
          "Multiplier for the damage of everything this mod adds (0.87 = 13% less). Damage of the demigods' own abilities is not affected.");
      // The entry is stored on ThorStorm, but it is bound into this plugin's file under the Thor
      // section like the rest.
      ThorStorm.SkyBeamKey = Config.Bind(Thor, "SkyBeamKey",
          new KeyboardShortcut(KeyCode.B),
          "Thor with a club or hammer under the open sky: calls a beam of lightning into the raised weapon (press again to stop).");
      FlightStartSpeed = Config.Bind(
          Thor, "FlightStartSpeed", 45.0f,
          "Flight speed right after release, in m/s.");
      MjolnirRecallMaxTime = Config.Bind(Thor,
          "MjolnirRecallMaxTime", 60.0f,
          "Longest wait, in seconds, for the whole Mjolnir called back from far away (holding the throw key with empty hands).");
      PinDamagePercent = Config.Bind(Thor, "PinDamagePercent", 4f,
          "Damage per second to an enemy pinned under the whole Mjolnir, in percent of its maximum health.");
      PinMinDamage = Config.Bind(Thor, "PinMinDamage", 10f,
          "Least damage per second to an enemy pinned under the whole Mjolnir.");
      // From here the Thor body settings are saved under keys without the Thor prefix of their
      // field names (BulkEnabled, ShoulderBulk, ShoulderWidth, ArmThickness, ForearmThickness).
      // Search the file by key, not by field name.
      ThorBulkEnabled = Config.Bind(Thor, "BulkEnabled", true,
          "Thor is built heavier: broader shoulders and thicker arms, in any armour.");
      ThorShoulderBulk = Config.Bind(Thor, "ShoulderBulk", 1.06f,
          "Size of Thor's shoulders (clavicle and top of the deltoid) against a normal body.");
      ThorShoulderWidth = Config.Bind(Thor, "ShoulderWidth", 1.06f,
          "How much further out Thor's arms are set on his shoulders.");
      ThorArmThickness = Config.Bind(Thor, "ArmThickness", 1.15f,
          "Thickness of Thor's upper arms (their length is kept).");
      ThorForearmThickness = Config.Bind(Thor, "ForearmThickness", 1.08f,
          "Thickness of Thor's forearms (their length is kept; the hands keep their size).");
      GauntletDamage = Config.Bind(Thor, "GauntletDamage", 10f,
          "Blunt damage of each bare-handed blow in Jarngreipr.");
      GauntletDamagePerLevel = Config.Bind(Thor, "GauntletDamagePerLevel", 0.5f,
          "Extra blunt damage of each bare-handed blow per demigod level.");
      PinPlayerDamagePercent = Config.Bind(Thor, "PinPlayerDamagePercent", 1f,
          "Damage per second to a hostile player pinned under the whole Mjolnir, in percent of their maximum health.");
      FlightEndSpeed = Config.Bind(
          Thor, "FlightEndSpeed", 12.0f,
          "Flight speed after slowing down, in m/s. Flight continues at this speed until energy runs out.");
      FlightSlowdownTime = Config.Bind(
          Thor, "FlightSlowdownTime", 2.5f,
          "Seconds to slow down from FlightStartSpeed to FlightEndSpeed.");
      EnergyDrainInterval = Config.Bind(
          Thor, "EnergyDrainInterval", 0.5f,
          "Seconds of flight per 1 point of demigod energy.");
      MinSpinTime = Config.Bind(
          Thor, "MinSpinTime", 3.5f,
          "Seconds the hammer must spin before releasing the key launches a flight. The spin keeps speeding up and sparking harder until then.");
      MaxFlightEnergy = Config.Bind(
          Thor, "MaxFlightEnergy", 6,
          "Maximum demigod energy one flight can spend. The flight ends when this is reached.");
      MaxSpinSpeed = Config.Bind(
          Thor, "MaxSpinSpeed", 2520.0f,
          "Hammer spin speed in degrees per second once MinSpinTime is reached.");
      SpinAxis = Config.Bind(
          Thor, "SpinAxis", new Vector3(1.0f, 0, 0),
          "Spin axis relative to the player: (1,0,0) = vertical circle at the side, (0,0,1) = vertical circle in front, (0,1,0) = horizontal.");
      // Saved as SparkSize although the field is SparkScale.
      SparkScale = Config.Bind(
          Thor, "SparkSize", 0.2f,
          "Size of the small spark emitter on the hammer head.");
      ArcLength = Config.Bind(
          Thor, "ArcLength", 0.45f,
          "Length in meters of the electric arcs jumping off the hammer.");
      ArcWidth = Config.Bind(
          Thor, "ArcWidth", 0.02f,
          "Width in meters of the electric arcs.");
      RamDamage = Config.Bind(
          Thor, "RamDamage", 15.0f,
          "Blunt damage when flying into an enemy (plus the same amount of lightning damage).");
      RamStunTime = Config.Bind(
          Thor, "RamStunTime", 4.0f,
          "Seconds an enemy stays stunned after being rammed.");
      RamFlightBonus = Config.Bind(
          Thor, "RamFlightBonus", 0.5f,
          "Seconds of extra flight (no energy cost) per rammed enemy.");
      StormChance = Config.Bind(
          Thor, "StormChance", 0.15f,
          "Chance (0.15 = 15%) per StormRollInterval of spinning in the rain that lightning strikes the hammer and starts a storm flight.");
      StormRollInterval = Config.Bind(
          Thor, "StormRollInterval", 1.5f,
          "Seconds of spinning in the rain between storm chances.");
      StormFlightTime = Config.Bind(
          Thor, "StormFlightTime", 5.0f,
          "Seconds the storm flight lasts. It costs no energy while flying but leaves Thor with none.");
      StormSpeedMultiplier = Config.Bind(
          Thor, "StormSpeedMultiplier", 2.0f,
          "Storm flight speed compared to a normal flight.");
      StormEnvironmentDamage = Config.Bind(
          Thor, "StormEnvironmentDamage", 1000f,
          "Damage to trees, rocks and buildings in the storm flight's path (dealt four times a second).");
      StormBoltDamage = Config.Bind(
          Thor, "StormBoltDamage", 15f,
          "Lightning damage the storm flight's bolts deal to every enemy around, every 0.4 seconds.");
      StormBoltRadius = Config.Bind(
          Thor, "StormBoltRadius", 7f,
          "Reach of the storm flight's lightning bolts.");
      // An int entry; the file accepts whole numbers only.
      ReturnMaxTargets = Config.Bind(Thor, "ReturnMaxTargets", 5,
          "Enemies that can be marked (throw key on the enemy while the hammer is away) for the hammer to strike on its way back.");
      ReturnDamageFactor = Config.Bind(Thor, "ReturnDamageFactor", 0.2f,
          "Share of the hammer's damage dealt to each marked enemy (0.2 = 20%).");
      ReturnStunTime = Config.Bind(Thor, "ReturnStunTime", 1f,
          "Seconds a marked enemy stays stunned after the returning hammer strikes it.");
      HugMaxHealth = Config.Bind(Thor, "HugMaxHealth", 150f,
          "Bear hug (block while the weapon is thrown): the strongest enemy (max health) Thor can lift at demigod level 0. No limit at level 100; bosses never.");
      HugMaxHealthPerLevel = Config.Bind(Thor, "HugMaxHealthPerLevel", 25f,
          "Extra max health of enemies Thor can lift per demigod level.");
      HugMaxSize = Config.Bind(Thor, "HugMaxSize", 2.2f,
          "Biggest enemy (body height, m) Thor can lift at demigod level 0.");
      HugMaxSizePerLevel = Config.Bind(Thor, "HugMaxSizePerLevel", 0.08f,
          "Extra height of enemies Thor can lift per demigod level.");
      HugFlightTime = Config.Bind(Thor, "HugFlightTime", 3f,
          "Seconds Thor flies carrying the hugged enemy before the uppercut.");
      HugFlightSpeed = Config.Bind(Thor, "HugFlightSpeed", 16f,
          "Speed of that flight.");
      HugUppercutFactor = Config.Bind(Thor, "HugUppercutFactor", 0.5f,
          "Share of the weapon's damage dealt by the uppercut.");
      HugLaunchSpeed = Config.Bind(Thor, "HugLaunchSpeed", 24f,
          "Upward speed the uppercut throws the enemy with.");
      HugStunTime = Config.Bind(Thor, "HugStunTime", 3f,
          "Seconds the uppercut enemy stays stunned.");
      RiderRange = Config.Bind(Thor, "RiderRange", 9f,
          "Distance from the spinning Thor within which another player can grab on (use key) and ride along on his flight.");
      // First Njord entry. The Njord, Kvasir and General entries below are interleaved in code
      // order, but each lands in the section named by its first argument.
      TentacleCooldown = Config.Bind(
          Njord, "TentacleCooldown", 18.0f,
          "Cooldown in seconds of the tentacle strike (wet + blocking + attack).");
      // Saved as TentacleBaseDamage although the field is TentacleDamage.
      TentacleDamage = Config.Bind(
          Njord, "TentacleBaseDamage", 40.0f,
          "Blunt damage of the tentacle strike at demigod level 0.");
      TentacleDamagePerLevel = Config.Bind(
          Njord, "TentacleDamagePerLevel", 0.35f,
          "Extra tentacle damage per demigod level.");
      TentacleStunTime = Config.Bind(
          Njord, "TentacleStunTime", 3.0f,
          "Seconds enemies stay stunned after the tentacle strike.");
      TentacleAreaDamage = Config.Bind(
          Njord, "TentacleAreaDamage", 10f,
          "Damage to the surroundings (trees, rocks, logs, pots) at the tentacle impact. Player buildings are not damaged.");
      TentacleShieldReduction = Config.Bind(Njord, "TentacleShieldReduction", 0.6f,
          "Share of a frontal hit the tentacle guard absorbs while Njord blocks (0.6 = 60% less damage).");
      TentacleShieldBroken = Config.Bind(Njord, "TentacleShieldBroken", 20f,
          "Seconds the tentacle guard stays broken after it has taken three hits.");
      TentacleSweepDamage = Config.Bind(Njord, "TentacleSweepDamage", 0.6f,
          "Damage of the tentacle sweep (the second blow) as a share of the tentacle strike damage.");
      TentacleSweepCooldown = Config.Bind(Njord, "TentacleSweepCooldown", 8f,
          "Cooldown in seconds after the tentacle sweep.");
      TentacleFrostBonus = Config.Bind(Njord, "TentacleFrostBonus", 0.5f,
          "Frost damage added to Njord's hits after the frost kick, as a share of the hit's damage (0.5 = half again as frost).");
      TentacleFrostCooldown = Config.Bind(Njord, "TentacleFrostCooldown", 4f,
          "Cooldown in seconds of the tentacle blows once the last frost charge is spent.");
      VolleyCooldown = Config.Bind(
          Kvasir, "VolleyCooldown", 30.0f,
          "Cooldown in seconds of the acrobatic volley (attack after a double jump with a bow).");
      VolleyArrows = Config.Bind(
          Kvasir, "VolleyArrows", 4,
          "Arrows shot during the acrobatic volley. Each uses one arrow from the inventory.");
      VolleyArrowDamage = Config.Bind(
          Kvasir, "VolleyArrowDamage", 10.0f,
          "Pierce damage of each volley arrow at demigod level 0.");
      VolleyArrowDamagePerLevel = Config.Bind(
          Kvasir, "VolleyArrowDamagePerLevel", 0.3f,
          "Extra damage of each volley arrow per demigod level.");
      PhaseDuration = Config.Bind(
          Kvasir, "PhaseDuration", 6f,
          "Seconds of ghost form (middle mouse button with a bow in hand): no damage taken, no attacks, attack button possesses the aimed creature or player.");
      PhaseCooldown = Config.Bind(
          Kvasir, "PhaseCooldown", 20f,
          "Cooldown in seconds of the ghost form, counted from the moment it (or the possession) ends.");
      PhaseSpeedBonus = Config.Bind(
          Kvasir, "PhaseSpeedBonus", 0.2f,
          "Extra movement speed while intangible (0.2 = +20%).");
      PossessRange = Config.Bind(
          Kvasir, "PossessRange", 6f,
          "Maximum distance in meters to the creature or player to possess.");
      PossessMaxHealth = Config.Bind(
          Kvasir, "PossessMaxHealth", 400f,
          "Only creatures with base health up to this can be possessed (trolls 600, golems 2000 and bosses cannot).");
      PossessCreatureTime = Config.Bind(
          Kvasir, "PossessCreatureTime", 12f,
          "Seconds Kvasir can control a possessed creature.");
      PossessPlayerTime = Config.Bind(
          Kvasir, "PossessPlayerTime", 15f,
          "Seconds Kvasir can stay inside an allied player.");
      PossessExitDamage = Config.Bind(
          Kvasir, "PossessExitDamage", 20f,
          "Damage Kvasir takes when leaving an allied player. Never kills: at least 1 health is left.");
      StaminaPortion = Config.Bind(
          Kvasir, "StaminaPortion", 25f,
          "Stamina given to the possessed player per right mouse click.");
      SphereCooldown = Config.Bind(
          Kvasir, "SphereCooldown", 3f,
          "Cooldown in seconds of the spiked ghost sphere cast from an allied player's body.");
      SphereDamage = Config.Bind(
          Kvasir, "SphereDamage", 20f,
          "Damage of the ghost sphere (half pierce, half spirit).");
      SphereRadius = Config.Bind(
          Kvasir, "SphereRadius", 5f,
          "Radius in meters of the ghost sphere.");
      GrabDuration = Config.Bind(
          Kvasir, "GrabDuration", 7f,
          "Seconds Kvasir can ride an enemy's back (knife only, attack while blocking), stabbing with every attack press; climbing a tall one comes on top of this.");
      GrabCooldown = Config.Bind(
          Kvasir, "GrabCooldown", 19.5f,
          "Cooldown in seconds of the knife grab, counted from the jump off the enemy's back.");
      RuneDamage = Config.Bind(
          Kvasir, "RuneDamage", 38.25f,
          "Holy (spirit) damage of each rune read from the book of poems.");
      RuneStunTime = Config.Bind(
          Kvasir, "RuneStunTime", 0.75f,
          "Seconds enemies are stunned by a rune.");
      RuneHeal = Config.Bind(
          Kvasir, "RuneHeal", 15f,
          "Health restored to allies a rune passes through.");
      RuneStamina = Config.Bind(
          Kvasir, "RuneStamina", 15f,
          "Stamina restored to allied players a rune passes through.");
      RuneRange = Config.Bind(
          Kvasir, "RuneRange", 60f,
          "Distance a rune flies, passing through everything.");
      BeamDamage = Config.Bind(
          Kvasir, "BeamDamage", 8.08f,
          "Damage per second of each type (fire, holy, poison, lightning) of the rune beam (RMB while reading) at demigod level 0.");
      BeamDamagePerLevel = Config.Bind(
          Kvasir, "BeamDamagePerLevel", 0.425f,
          "Extra beam damage per second of each type per demigod level.");
      OrbDamage = Config.Bind(
          Kvasir, "OrbDamage", 21.25f,
          "Damage of each type (blunt, fire, frost, lightning, holy) of a one-verse rune orb (MMB while reading) at demigod level 0; more verses make it stronger.");
      OrbDamagePerLevel = Config.Bind(
          Kvasir, "OrbDamagePerLevel", 0.425f,
          "Extra orb damage of each type per demigod level.");
      OrbRadius = Config.Bind(
          Kvasir, "OrbRadius", 9f,
          "Blast radius of a one-verse rune orb; each further verse adds 1 m.");
      OrbEnvironmentDamage = Config.Bind(
          Kvasir, "OrbEnvironmentDamage", 85f,
          "Damage of a one-verse rune orb to trees, rocks and other surroundings.");
      CaneWalkSpeed = Config.Bind(
          Njord, "CaneWalkSpeed", 0.5f,
          "Walking speed with the cane compared to normal (no running).");
      CaneDomeRadius = Config.Bind(Njord, "CaneDomeRadius", 37.5f,
          "Radius of the dry sphere round the planted cane (hold the throw key with the cane); 37.5 = 75 m across.");
      PartLength = Config.Bind(
          Njord, "PartLength", 50f,
          "Length of the corridor parted through the sea with the cane.");
      PartWidth = Config.Bind(
          Njord, "PartWidth", 20f,
          "Width of the parted corridor.");
      PartDuration = Config.Bind(
          Njord, "PartDuration", 60f,
          "Seconds a parted corridor stays open.");
      PartMax = Config.Bind(
          Njord, "PartMax", 3,
          "Corridors open at once; opening another closes the oldest.");
      StormDuration = Config.Bind(
          Njord, "StormDuration", 180f,
          "Seconds the storm summoned with the cane lasts.");
      StormCooldown = Config.Bind(
          Njord, "StormCooldown", 600f,
          "Cooldown in seconds of the storm.");
      IceRadius = Config.Bind(
          Njord, "IceRadius", 75f,
          "Radius of the sea frozen by the cold wave.");
      IceDuration = Config.Bind(
          Njord, "IceDuration", 45f,
          "Seconds the ice lasts.");
      IceCooldown = Config.Bind(
          Njord, "IceCooldown", 120f,
          "Cooldown in seconds of the cold wave.");
      IceFreezeTime = Config.Bind(
          Njord, "IceFreezeTime", 7.5f,
          "Seconds enemies hit by the cold wave stay frozen solid (no moving, no attacks).");
      IceSlow = Config.Bind(
          Njord, "IceSlow", 0.45f,
          "Movement slow of enemies after they thaw from the cold wave (0.45 = 45%).");
      IceSlowTime = Config.Bind(
          Njord, "IceSlowTime", 2.5f,
          "Seconds enemies stay slowed after thawing from the cold wave.");
      // These two Init calls run before the entries bound after this point (Lightning, Leap,
      // WaterWalk, WorldEater, Ray, Eye, Serpent, Hive, Swarm, Bark, AbilityHud, ThroneSitDrop,
      // EarthBall, Chariot, RootBeast, Rising, Wave, LandSlam, Tornado, Climb, Disguise, Gator,
      // SkyArrow, SkyRain). Those fields are still null while either Init runs, so moving code
      // that reads them into an Init needs the binding moved above this line.
      GodItems.Init();
      NjordFrost.Init();
      // Registered through Jotunn's CommandManager singleton, so this line needs Jotunn's types
      // loaded when Awake runs.
      CommandManager.Instance.AddConsoleCommand(new ThorPoseCommand());
      CommandManager.Instance.AddConsoleCommand(new SpawnNyxCommand());
      LightningStunRadius = Config.Bind(
          Njord, "LightningStunRadius", 6.0f,
          "Radius of the lightning that strikes a two-handed weapon thrown by a wet Njord.");
      LightningStunTime = Config.Bind(
          Njord, "LightningStunTime", 3.0f,
          "Seconds enemies stay stunned by that lightning.");
      LightningDamage = Config.Bind(
          Njord, "LightningDamage", 3f,
          "Lightning damage of that strike.");
      LeapChargeTime = Config.Bind(Njord, "LeapChargeTime", 1f,
          "Seconds the pinned tentacles charge (attack kept held with a two-handed weapon) before flinging Njord forward.");
      LeapForwardSpeed = Config.Bind(Njord, "LeapForwardSpeed", 19f,
          "Forward speed of the tentacle fling, in m/s.");
      LeapUpSpeed = Config.Bind(Njord, "LeapUpSpeed", 8.5f,
          "Upward speed of the tentacle fling, in m/s.");
      WaterWalkTime = Config.Bind(Njord, "WaterWalkTime", 2.5f,
          "Seconds Njord strides over the water on his tentacles after diving, sinking slowly to the surface.");
      // RayKey and HiveKey both default to G, and WorldEaterKey and HoneyBarkKey both default to
      // H. Within each pair the two keys belong to different gods.
      WorldEaterKey = Config.Bind(
          Njord, "WorldEaterKey", new KeyboardShortcut(KeyCode.H),
          "With the World Eater's eye patch on: tap for the eye's beam and the tentacles, hold for the serpent.");
      RayKey = Config.Bind(
          Njord, "RayKey", new KeyboardShortcut(KeyCode.G),
          "Njord in the sea or at its edge (once the Seeker Queen has fallen): call his ray up out of the water and ride it; press again to send it away.");
      RayCooldown = Config.Bind(
          Njord, "RayCooldown", 120f,
          "Seconds before the ray can be called again after it was sent away (or left otherwise).");
      RayCrashCooldown = Config.Bind(
          Njord, "RayCrashCooldown", 300f,
          "Seconds before the ray can be called again after its leap ended on land.");
      // An int entry, so the energy cost is whole points.
      RaySummonEnergy = Config.Bind(
          Njord, "RaySummonEnergy", 1,
          "Demigod energy it costs to call the ray.");
      RayWaterSpeed = Config.Bind(
          Njord, "RayWaterSpeed", 9.8f,
          "The ray's speed over the sea (m/s), before Njord's level.");
      RayBoostSpeed = Config.Bind(
          Njord, "RayBoostSpeed", 16.8f,
          "Its speed over the sea with the run key held (m/s), before Njord's level.");
      RayLandSpeed = Config.Bind(
          Njord, "RayLandSpeed", 5.6f,
          "Its speed hovering over land (m/s; a third more with the run key), before Njord's level.");
      RayLeapMaxSpeed = Config.Bind(
          Njord, "RayLeapMaxSpeed", 45f,
          "The most speed (m/s) the ray's slaps can build in its leap, held a while after it (the same at every level; much more and the world may not load ahead of it).");
      RaySpeedPerLevel = Config.Bind(
          Njord, "RaySpeedPerLevel", 0.015f,
          "How much faster the ray goes for each level of the demigod (0.015 = 1.5%).");
      RayLandStamina = Config.Bind(
          Njord, "RayLandStamina", 9f,
          "Stamina a second it takes from Njord to hover over land (more with the run key); spent, it drops and is gone.");
      EyeBeamCooldown = Config.Bind(Njord, "EyeBeamCooldown", 360f,
          "Seconds between two uses of the eye's beam and its tentacles.");
      EyeSlamDamage = Config.Bind(Njord, "EyeSlamDamage", 25f,
          "Damage of each of the three blows into the ground by the eye's tentacles.");
      EyeSlamDamagePerLevel = Config.Bind(Njord, "EyeSlamDamagePerLevel", 0.5f,
          "Extra damage per blow for each demigod level.");
      SerpentCooldown = Config.Bind(Njord, "SerpentCooldown", 600f,
          "Seconds between two risings of the World Eater.");
      SerpentDamage = Config.Bind(Njord, "SerpentDamage", 40f,
          "Damage of the World Eater to everything it tears through.");
      SerpentDamagePerLevel = Config.Bind(Njord, "SerpentDamagePerLevel", 1f,
          "Extra damage of the World Eater for each demigod level.");
      SerpentPoison = Config.Bind(Njord, "SerpentPoison", 30f,
          "Poison of the World Eater's bite, dealt over 10 seconds after the last bite.");
      SerpentSlow = Config.Bind(Njord, "SerpentSlow", 0.5f,
          "How much the World Eater's bite slows its victim for 5 seconds (0.5 = half speed).");
      HiveKey = Config.Bind(
          Kvasir, "HiveKey", new KeyboardShortcut(KeyCode.G),
          "Kvasir on the ground (once the Seeker Queen has fallen): grass, flowers and runes weave a hive round him, and a moment later it bursts into a swarm of bees he steers. Again to end it early.");
      // Defaults to 0, so the hive has no cooldown unless a user sets one.
      HiveCooldown = Config.Bind(
          Kvasir, "HiveCooldown", 0f,
          "Seconds before the hive can be called again after he comes out (0 = none, for now).");
      SwarmDuration = Config.Bind(Kvasir, "SwarmDuration", 210f,
          "Seconds the swarm lasts at most (each sting shortens it) before it gathers into Kvasir again.");
      SwarmSpeed = Config.Bind(
          Kvasir, "SwarmSpeed", 20f,
          "The swarm's speed (m/s).");
      SwarmDamage = Config.Bind(
          Kvasir, "SwarmDamage", 4f,
          "Pierce damage of a sting (each enemy in reach of the swarm is stung once a second).");
      SwarmPoison = Config.Bind(
          Kvasir, "SwarmPoison", 6f,
          "Poison a second to every enemy inside the swarm.");
      SwarmSprint = Config.Bind(Kvasir, "SwarmSprint", 1.5f,
          "How much faster the swarm flies while the run key is held.");
      SwarmHitCost = Config.Bind(Kvasir, "SwarmHitCost", 2.5f,
          "Seconds of the swarm's time spent on every sting of an enemy (the cloud thins as it shortens).");
      // The bark entries are saved under HoneyBark-prefixed keys (HoneyBarkKey, HoneyBarkCooldown,
      // HoneyBarkStabDamage), not under their field names.
      BarkKey = Config.Bind(
          Kvasir, "HoneyBarkKey", new KeyboardShortcut(KeyCode.H),
          "With the honeyed bark on: forge a rune dagger and turn an enemy into a creature of roots; near that creature, climb onto its shoulders or down.");
      BarkCooldown = Config.Bind(Kvasir, "HoneyBarkCooldown", 600f,
          "Seconds between two uses of the honeyed bark.");
      BarkStabDamage = Config.Bind(Kvasir,
          "HoneyBarkStabDamage", 30f,
          "Pierce damage of the rune dagger's stab.");
      // The ability bar settings sit under General, so they apply whichever god is followed.
      AbilityHudEnabled = Config.Bind("General", "AbilityHudEnabled", true,
          "Show the ability bar over the bottom right of the screen, with each ability of the god being followed, its keys and its cooldown.");
      AbilityHudScale = Config.Bind("General", "AbilityHudScale", 1f,
          "Size of the ability bar (1 = normal; from 0.4 to 2.5).");
      AbilityHudOffsetX = Config.Bind("General", "AbilityHudOffsetX", 20f,
          "How far the ability bar sits from the right edge of the screen, in pixels at 1080p (more moves it left).");
      AbilityHudOffsetY = Config.Bind("General", "AbilityHudOffsetY", 20f,
          "How far the ability bar sits above the bottom of the screen, in pixels at 1080p.");
      AbilityHudAvoidHints = Config.Bind("General", "AbilityHudAvoidHints", true,
          "Lift the ability bar above the game's key hints when they show at the bottom right.");
      ThroneSitDrop = Config.Bind("General", "ThroneSitDrop", 0.5f,
          "How far below the top of a god's throne seat the sitter is placed (raise it if he sinks into the seat, lower it if he hovers). Takes effect after a restart.");
      // Several ball-of-earth keys differ from their fields: EarthBallRecharge, EarthBallMaxTime,
      // EarthBallShellArmor and EarthBallShellArmorPerLevel.
      EarthBallCooldown = Config.Bind(Kvasir, "EarthBallRecharge", 180f,
          "Seconds after the ball of earth breaks before it can be raised again (honeyed bark key held).");
      EarthBallDuration = Config.Bind(Kvasir, "EarthBallMaxTime", 45f,
          "Longest time in seconds the ball of earth holds together.");
      EarthBallHealth = Config.Bind(Kvasir, "EarthBallHealth", 250f,
          "Health of the ball of earth (the same at every demigod level).");
      EarthBallSpeedPerLevel = Config.Bind(Kvasir, "EarthBallSpeedPerLevel", 0.01f,
          "How much faster the ball of earth rolls per demigod level (0.01 = 1%).");
      EarthBallArmor = Config.Bind(Kvasir, "EarthBallShellArmor", 20f,
          "Armour of the ball of earth.");
      EarthBallArmorPerLevel = Config.Bind(Kvasir, "EarthBallShellArmorPerLevel", 0.3f,
          "Extra armour of the ball of earth per demigod level.");
      EarthBallRamDamage = Config.Bind(Kvasir, "EarthBallRamDamage", 19.2f,
          "Blunt damage of the rolling ball of earth ramming an enemy at full speed (more when faster).");
      EarthBallRamDamagePerLevel = Config.Bind(Kvasir, "EarthBallRamDamagePerLevel", 0.5f,
          "Extra ram damage per demigod level.");
      EarthBallSmashDamage = Config.Bind(Kvasir, "EarthBallSmashDamage", 150f,
          "Damage of the rolling ball of earth to trees, rocks and logs at full speed.");
      EarthBallCrashWear = Config.Bind(Kvasir, "EarthBallCrashWear", 6f,
          "Health the ball of earth loses crashing into a tree, rock, log or wall at full speed (less when slower, more when faster).");
      EarthBallRamWear = Config.Bind(Kvasir, "EarthBallRamWear", 16f,
          "Health the ball of earth loses ramming an enemy at full speed (less when slower, more when faster; half again against a boss).");
      ChariotDashInterval = Config.Bind(Thor, "ChariotDashInterval", 0.6f,
          "Seconds per point of demigod energy Thor pours into the goats while he holds the run key in flight (the first at once).");
      ChariotDashPerEnergy = Config.Bind(Thor, "ChariotDashPerEnergy", 15f,
          "Metres of the lightning dash (on top of 15) for each point of energy poured in (at most 110 m).");
      ChariotTakeoffSeconds = Config.Bind(Thor, "ChariotTakeoffSeconds", 5.5f,
          "Seconds the goats must be driven on with the run key, unbroken, before they take the chariot into the sky.");
      ChariotTakeoffSpeed = Config.Bind(Thor, "ChariotTakeoffSpeed", 10f,
          "Speed (m/s) from which that charge builds.");
      ChariotTakeoffTurn = Config.Bind(Thor, "ChariotTakeoffTurn", 0.6f,
          "How hard a turn (0..1 of a full turn) breaks the charge; a lighter one only holds it.");
      RootBeastTime = Config.Bind(Kvasir, "RootBeastTime", 60f,
          "Seconds the creature of roots lives.");
      RootBeastHealth = Config.Bind(Kvasir, "RootBeastHealth", 250f,
          "Health of the creature of roots.");
      RootBeastArmor = Config.Bind(Kvasir, "RootBeastArmor", 65f,
          "Armour of the creature of roots.");
      RootBeastDamage = Config.Bind(Kvasir, "RootBeastDamage", 50f,
          "Blunt damage of the creature of roots' two-fisted slam; its sweeping blow deals three quarters of it.");
      RootBeastPerLevel = Config.Bind(Kvasir, "RootBeastPerLevel", 1f,
          "Extra seconds, health, armour and damage of the creature of roots for each demigod level.");
      WaterWalkSpeed = Config.Bind(Njord, "WaterWalkSpeed", 6f,
          "Walking speed over the water on the tentacles, in m/s.");
      WaterWalkHeight = Config.Bind(Njord, "WaterWalkHeight", 1.6f,
          "Height above the water at which the tentacles first hold Njord.");
      RisingRadius = Config.Bind(Njord, "RisingRadius", 45f,
          "During Restoration, water within this many meters of Njord swells up.");
      RisingSpots = Config.Bind(
          Njord, "RisingSpots", 6,
          "Maximum number of swelling water mounds during Restoration.");
      RisingTime = Config.Bind(Njord, "RisingTime", 10f,
          "Seconds the mounds take to reach full height (Restoration channels for up to 10 seconds).");
      RisingMaxHeight = Config.Bind(Njord, "RisingMaxHeight", 7f,
          "Full height of the swelling water mounds, in meters.");
      RisingBurstRadius = Config.Bind(Njord, "RisingBurstRadius", 8f,
          "Radius of each water explosion when Restoration ends. It stuns enemies but deals no damage.");
      RisingStunTime = Config.Bind(Njord, "RisingStunTime", 2f,
          "Seconds enemies stay stunned by a water explosion.");
      WaveHeight = Config.Bind(Njord, "WaveHeight", 10f,
          "How high above the water the wave lifts Njord's ship (Shift at the helm).");
      WavePush = Config.Bind(Njord, "WavePush", 3f,
          "Forward acceleration the wave gives the ship, in m/s per second.");
      WaveDoubleCostAfter = Config.Bind(Njord, "WaveDoubleCostAfter", 5f,
          "The wave costs 1 energy per second; after this many seconds of holding it costs 2 per second.");
      WaveXpPerEnergy = Config.Bind(Njord, "WaveXpPerEnergy", 0.5f,
          "Demigod experience gained for each point of energy the wave spends (0 = none).");
      LandSlamDamage = Config.Bind(Njord, "LandSlamDamage", 20f,
          "Blunt damage of the landing tentacle slam at demigod level 0 (plus TentacleDamagePerLevel per level).");
      WaterTornadoBonus = Config.Bind(Njord, "WaterTornadoBonus", 0.4f,
          "A ridden tornado raised over water lasts, moves and damages this much more (0.4 = +40%).");
      WaterTornadoCooldown = Config.Bind(Njord, "WaterTornadoCooldown", 60f,
          "Tornado cooldown in seconds when a tornado over water was ridden.");
      LandSlamRadius = Config.Bind(Njord, "LandSlamRadius", 3f,
          "Radius around Njord hit by the four tentacles slamming down when he lands from the fling (tentacle strike damage).");
      ShockwaveRadius = Config.Bind(Njord, "ShockwaveRadius", 8f,
          "Radius of the shockwave when Njord lands from the fling.");
      ShockwaveStunTime = Config.Bind(Njord, "ShockwaveStunTime", 0.6f,
          "Seconds enemies are stunned by that shockwave (a light stun).");
      DiveDepth = Config.Bind(Njord, "DiveDepth", 5f,
          "How deep Njord dives when the fling lands in water.");
      TornadoHoldTime = Config.Bind(Njord, "TornadoHoldTime", 0.35f,
          "Seconds the tornado key must stay held after casting to step into the tornado.");
      TornadoRideExtraTime = Config.Bind(Njord, "TornadoRideExtraTime", 6f,
          "Seconds added to the tornado when Njord rides it.");
      TornadoRideSpeedBonus = Config.Bind(Njord, "TornadoRideSpeedBonus", 3.2f,
          "Extra tornado speed while Njord steers it (3.2 = +320%, i.e. 4.2 times the normal drift).");
      TornadoRideCooldown = Config.Bind(Njord, "TornadoRideCooldown", 40f,
          "Tornado cooldown in seconds when it was ridden.");
      TornadoRideHeight = Config.Bind(Njord, "TornadoRideHeight", 4.5f,
          "Height above the ground at which Njord floats inside the tornado.");
      ClimbSpeed = Config.Bind(Kvasir, "ClimbSpeed", 2.6f,
          "Speed of climbing a tree up and down, in m/s (the knife leap right up against a tree). Run makes it faster.");
      ClimbBowStaminaDrain = Config.Bind(Kvasir, "ClimbBowStaminaDrain", 1.5f,
          "Stamina per second it costs to hang on a tree with the bow in hand.");
      DisguiseCastTime = Config.Bind(Kvasir, "DisguiseCastTime", 3.5f,
          "Seconds block + attack must be held (sneaking, with a bow) to take the shape of an object of this land.");
      DisguiseCooldown = Config.Bind(Kvasir, "DisguiseCooldown", 18f,
          "Cooldown in seconds of the disguise, counted from its end or from the damage that broke it off.");
      GatorHealth = Config.Bind(
          Kvasir, "GatorHealth", 335f,
          "Health of the alligator a possessed nyx turns into.");
      GatorHealthPerLevel = Config.Bind(
          Kvasir, "GatorHealthPerLevel", 3f,
          "Alligator health per Kvasir level.");
      GatorBiteDamage = Config.Bind(
          Kvasir, "GatorBiteDamage", 14f,
          "Damage of the alligator's bite.");
      GatorBiteDamagePerLevel = Config.Bind(
          Kvasir, "GatorBiteDamagePerLevel", 0.2f,
          "Bite damage per Kvasir level.");
      GatorGrabDamage = Config.Bind(
          Kvasir, "GatorGrabDamage", 10f,
          "Damage of the alligator seizing an enemy by the leg.");
      GatorGrabDamagePerLevel = Config.Bind(
          Kvasir, "GatorGrabDamagePerLevel", 0.15f,
          "Seizing damage per Kvasir level.");
      GatorGrabCooldown = Config.Bind(
          Kvasir, "GatorGrabCooldown", 14f,
          "Seconds between the alligator's seizures.");
      SkyArrowFlightTime = Config.Bind(
          Kvasir, "SkyArrowFlightTime", 6.0f,
          "Seconds the great arrow can be steered at its height (the throw key while blocking, with a bow).");
      SkyArrowCooldown = Config.Bind(
          Kvasir, "SkyArrowCooldown", 45f,
          "Cooldown in seconds of the great arrow, counted from the moment its rain begins.");
      SkyRainRadius = Config.Bind(
          Kvasir, "SkyRainRadius", 12f,
          "Radius in meters of the rain of ghostly arrows.");
      SkyRainDamage = Config.Bind(
          Kvasir, "SkyRainDamage", 4.0f,
          "Holy damage dealt to each enemy in the rain, twice a second, at demigod level 0.");
      SkyRainDamagePerLevel = Config.Bind(
          Kvasir, "SkyRainDamagePerLevel", 0.04f,
          "Extra holy damage of the rain per demigod level.");
      SkyRainXpTargets = Config.Bind(Kvasir, "SkyRainXpTargets", 2,
          "How many enemies of each strike of the rain give demigod experience (the rest give none).");
      SkyRainXpShare = Config.Bind(Kvasir, "SkyRainXpShare", 0.25f,
          "Share of the usual demigod experience those enemies give (0.25 = a quarter).");
      TornadoCameraDistance = Config.Bind(Njord, "TornadoCameraDistance", 14f,
          "Camera distance while riding the tornado.");
      // Runs after all bindings, so each call sees the value loaded from the file. Only the
      // fourteen entries listed here are migrated, each compared with its own old default.
      // Example: a file holding RuneDamage = 45 now reads 38.25, the current default, while a file
      // holding 50 keeps 50.
      Rebalance(RuneDamage, 45f);
      Rebalance(BeamDamage, 9.5f);
      Rebalance(BeamDamagePerLevel, 0.5f);
      Rebalance(OrbDamage, 25f);
      Rebalance(OrbDamagePerLevel, 0.5f);
      Rebalance(OrbEnvironmentDamage, 100f);
      // Not only damage values are migrated: freeze and slow times and the arrow flight time go
      // through the same check, so a saved 1.5 freeze time becomes 7.5.
      Rebalance(IceFreezeTime, 1.5f);
      Rebalance(IceSlowTime, 5f);
      Rebalance(SkyArrowFlightTime, 3f);
      Rebalance(GatorHealth, 300f);
      Rebalance(GatorBiteDamage, 40f);
      Rebalance(GatorBiteDamagePerLevel, 1.2f);
      Rebalance(GatorGrabDamage, 30f);
      Rebalance(GatorGrabDamagePerLevel, 0.8f);
      // Null when no plugin is registered under MaxAxeGuid. Awake then returns at once, so none of
      // this assembly's Harmony patches are applied (Game.Start RPC registration and the ObjectDB
      // hooks included), returnEnabled stays null, and Update only runs its Tick calls.
      Assembly maxAxe = Chainloader.PluginInfos.TryGetValue(MaxAxeGuid,
          out PluginInfo info)
          ? info.Instance.GetType().Assembly : null;
      if (maxAxe == null)
      {
        return;
      }
      try
      {
        // An exception at any step from here is caught below. It is logged, and every later step
        // is skipped, PatchAll included. Fields already assigned before the failure keep their
        // values.
        Type throwableType = maxAxe.GetType("neobotics.ValheimMods.MaxAxe");
        ThorReturn.Init(throwableType);
        Type cfgType = maxAxe.GetType("neobotics.ValheimMods.Cfg");
        // A local override that never touches the config file.
        returnEnabled = OverrideServerBool(maxAxe, cfgType, "mjolnirMode");
        twoHandedEnabled = OverrideServerBool(maxAxe, cfgType, "allow2Handed");
        // A static field read with a null target. The as-cast yields null when the field holds
        // another type, which leaves AddClubs inert.
        returnables = AccessTools.Field(throwableType, "returnables")
            .GetValue(null) as List<string>;
        // Only the FieldInfo is kept. Throw writes the field later, on each forced attack.
        forceThrowingAttack = AccessTools.Field(throwableType, "forceThrowingAttack");
        // The key object's runtime type, not a fixed class name, is used to find the ConfigEntry
        // property and the two methods patched below, so the lookups follow whatever class the
        // field actually holds.
        throwOneKey = AccessTools.Field(cfgType, "throwOneKey").GetValue(null);
        throwOneKeyEntry = AccessTools.Property(throwOneKey.GetType(), "ConfigEntry");
        Harmony harmony = new Harmony(Guid);
        // Applies every [HarmonyPatch] class in this assembly, including the three nested in this
        // class. The two manual Patch calls below are added on top of those.
        harmony.PatchAll(typeof(Plugin).Assembly);
        // One prefix serves both key methods, so both must return bool for its ref bool __result
        // parameter to fit.
        HarmonyMethod prefix = new HarmonyMethod(typeof(Plugin),
            nameof(ThrowOneKey_Prefix));
        // Patching a method affects every instance of its declaring type, which is why the prefix
        // compares __instance with throwOneKey before doing anything.
        harmony.Patch(AccessTools.Method(throwOneKey.GetType(), "IsKeyPressed"),
            prefix: prefix);
        harmony.Patch(AccessTools.Method(throwOneKey.GetType(), "IsKeyReleased"),
            prefix: prefix);
        // The postfixes below only fire on later ObjectDB.Awake and CopyOtherDB calls. An ObjectDB
        // that already exists when Awake runs would otherwise never have its clubs added.
        if (ObjectDB.instance != null)
        {
          AddClubs(ObjectDB.instance);
        }
      }
      catch (Exception e)
      {
        // Logged through the plugin logger. The game carries on with whatever part of the
        // integration completed before the failure.
        Logger.LogError(e);
      }
    }

    /// <summary>
    /// Priority.Last makes this postfix run after other plugins' ObjectDB.Awake postfixes, so items
    /// they register there are scanned too. AddClubs skips names already present, so repeated runs
    /// add nothing twice.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ObjectDB_Awake_Patch
    {
      [HarmonyPriority(Priority.Last)]
      static void Postfix(ObjectDB __instance)
      {
        AddClubs(__instance);
      }
    }

    /// <summary>
    /// CopyOtherDB fills this ObjectDB from another one, so hooking it also scans the items that
    /// arrive that way.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    static class ObjectDB_CopyOtherDB_Patch
    {
      [HarmonyPriority(Priority.Last)]
      static void Postfix(ObjectDB __instance)
      {
        AddClubs(__instance);
      }
    }

    /// <summary>
    /// Every feature's RPC handlers are registered here, once per Game.Start. This patch exists
    /// only when Awake reached PatchAll.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    static class Game_Start_Patch
    {
      static void Postfix()
      {
        ThorFx.RegisterRpc();
        ThorRider.RegisterRpc();
        ThorHug.RegisterRpc();
        ThorStormFx.RegisterRpc();
        NjordBubble.RegisterRpc();
        NjordTentacles.RegisterRpc();
        KvasirAbilities.RegisterRpc();
        KvasirPossession.RegisterRpc();
        ThorFling.RegisterRpc();
        ThorReturn.RegisterRpc();
        KvasirBook.RegisterRpc();
        PvpHold.RegisterRpc();
        KvasirSkyArrow.RegisterRpc();
        NjordCane.RegisterRpc();
        BossGifts.RegisterRpc();
        NjordFx.RegisterRpc();
        WorldEater.RegisterRpc();
        KvasirBark.RegisterRpc();
        KvasirEarthBall.RegisterRpc();
        KvasirHive.RegisterRpc();
        ThorMjolnir.RegisterRpc();
        // Setting the cloth library's update point is wrapped on its own. Any exception from it is
        // logged as a message and does not stop the three registrations that follow.
        try
        {
          MagicaCloth2.MagicaManager.SetUpdateLocation(
              MagicaCloth2.TimeManager.UpdateLocation.AfterLateUpdate);
        }
        catch (Exception e)
        {
          Log("Cloth update location not set: " + e.Message);
        }
        MjolnirThief.RegisterRpc();
        ThorGauntlets.RegisterRpc();
        ThorTree.RegisterRpc();
      }
    }

    /// <summary>
    /// Unity may call this several times a frame, once per GUI event. With useGUILayout off there
    /// is no layout event. Calls later in the list draw on top of earlier ones, so CooldownHud sits
    /// beneath the other three overlays.
    /// </summary>
    void OnGUI()
    {
      CooldownHud.Draw();
      ThorTree.DrawGui();
      KvasirEarthBall.DrawGui();
      KvasirHive.DrawGui();
    }

    void Update()
    {
      NjordCane.Tick();
      VersionCheck.Tick();
      AbilityHud.Tick();
      // A null returnEnabled means Max Axe setup never finished; then only the three Tick calls run.
      // Those run every frame, ahead of the throttle.
      if (returnEnabled == null || Time.time < nextGodCheck)
      {
        return;
      }
      // Throttle: after a pass at t=10.0 the next runs at t=10.25 or later, so a change of god
      // reaches the throw plugin's two settings within about a quarter second.
      nextGodCheck = Time.time + 0.25f;
      // Null without a local player, which turns both settings off below.
      string god = GodName(Player.m_localPlayer);
      CooldownHud.CurrentGod = god;
      // Thor and Brokkr both turn on mjolnirMode. Any other god, or none, turns it off.
      bool activeGod = god == Thor || god == Brokkr;
      // Written only when the value differs. The entry lives in the memory-only file, so even a
      // write saves nothing to disk.
      if (returnEnabled.Value != activeGod)
      {
        returnEnabled.Value = activeGod;
      }
      // allow2Handed follows Njord alone.
      bool cane = god == Njord;
      if (twoHandedEnabled.Value != cane)
      {
        twoHandedEnabled.Value = cane;
      }
    }

    // A server config entry Max Axe would otherwise read from its config file.
    static ConfigEntry<bool> OverrideServerBool(Assembly maxAxe, Type cfgType,
        string field)
    {
      // The first call creates the shared memory-only file and the second reuses it. The path sits
      // under BepInEx's cache folder, and the constructor is told not to save on creation.
      if (memoryOnly == null)
      {
        memoryOnly = new ConfigFile(Paths.CachePath
            + System.IO.Path.DirectorySeparatorChar
            + "loreaccuratedemigods.tmp", false) { SaveOnConfigSet = false };
      }
      // Bound with default false. Update sets the real value on its first throttled pass.
      ConfigEntry<bool> entry = memoryOnly.Bind("General", field, false);
      // The throw plugin's generic wrapper type, closed over bool. Its constructor is called with
      // false, and its ConfigEntry property is then pointed at the local entry.
      Type delegated = maxAxe.GetType("neobotics.ModSdk.DelegatedConfigEntry`1")
          .MakeGenericType(typeof(bool));
      object adapter = Activator.CreateInstance(delegated, false);
      AccessTools.Property(delegated, "ConfigEntry").SetValue(adapter, entry, null);
      // Replaces the value of the Cfg static field, so code reading that field gets this adapter
      // instead of what it held before. A field name that doesn't exist makes this line throw, and
      // Awake's catch takes over.
      AccessTools.Field(cfgType, field).SetValue(null, adapter);
      return entry;
    }

    // The god a player currently follows, or null;
    // remote players carry the Demigod component on their root.
    internal static string GodName(Player player)
    {
      if (player == null)
      {
        return null;
      }
      if (player == Player.m_localPlayer)
      {
        Demigod god;
        return Helper.TryGetDemigod(player, out god) ? god.DemigodName : null;
      }
      // GetComponent searches only the player's own GameObject, not its children.
      Demigod other = player.GetComponent<Demigod>();
      return other != null ? other.DemigodName : null;
    }

    // Cached god lookup for the local player, so the read runs at most a few times a second.
    static Player cachedGodPlayer;
    /// <summary>
    /// Value and expiry of the cached lookup. cachedGod may be null, meaning no god.
    /// </summary>
    static string cachedGod;
    static float cachedGodUntil;

    /// <summary>
    /// Only the local player is cached: a different local player object or an expired time triggers
    /// a fresh GodName call, which then holds for 0.25 s. Example: with calls at t=5.0, 5.1 and
    /// 5.3, only the first and last run GodName. Other players are looked up on every call. Because
    /// the result is compared with ==, a null name matches a player without a god, including a null
    /// player.
    /// </summary>
    internal static bool IsGod(Player player, string name)
    {
      if (player != null && player == Player.m_localPlayer)
      {
        if (player != cachedGodPlayer || Time.time >= cachedGodUntil)
        {
          cachedGodPlayer = player;
          cachedGod = GodName(player);
          cachedGodUntil = Time.time + 0.25f;
        }
        return cachedGod == name;
      }
      return GodName(player) == name;
    }

    // Corrects a damage default a previous version shipped with, without
    // overriding a value already saved in the player's own config file.
    static void Rebalance(ConfigEntry<float> entry, float oldDefault)
    {
      // Approximately tolerates float rounding from the saved text. Example: GatorBiteDamage
      // loaded as 40 equals its old default, so it becomes the current default 14, while a user's
      // 35 is kept.
      if (Mathf.Approximately(entry.Value, oldDefault))
      {
        // DefaultValue is typed object, hence the cast. The new value also takes effect for every
        // reader of the entry at once.
        entry.Value = (float)entry.DefaultValue;
      }
    }

    // A one-handed club or a Bronze/Iron/Silver hammer, etc. Stones,
    // tankards and torches are clubs in Max Axe's world too.
    internal static bool IsHammer(ItemDrop.ItemData item,
        string prefabName = null)
    {
      // A null item or missing shared data returns false. The checks run in order: a one-handed
      // weapon, Clubs skill, a known prefab name, and a name that is not Stone and doesn't begin
      // with Tankard or Torch. Example: a club-skill item with no drop prefab and no prefabName
      // fails for want of a name.
      ItemDrop.ItemData.SharedData shared = item?.m_shared;
      if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
          || shared.m_skillType != Skills.SkillType.Clubs)
      {
        return false;
      }
      // prefabName wins when given, which lets AddClubs pass the prefab's own name. m_dropPrefab
      // is tested with Unity's bool conversion, so a destroyed object counts as none.
      string name = prefabName ?? (item.m_dropPrefab
          ? item.m_dropPrefab.name : null);
      // Stone is matched exactly, Tankard and Torch by prefix, so every name beginning with those
      // words is excluded.
      return name != null && name != "Stone" && !name.StartsWith("Tankard")
          && !name.StartsWith("Torch");
    }

    // Max Axe's live throw key, refreshed about once a second.
    internal static KeyboardShortcut GetThrowKey()
    {
      // After a read at t=20.0 the next is at 21.0, and calls in between return the cached key. If
      // the property is missing or the value is not a ConfigEntry<KeyboardShortcut>, the last key
      // (T at first) is kept, and the next attempt still waits a second.
      if (Time.time >= nextThrowKeyRead)
      {
        nextThrowKeyRead = Time.time + 1f;
        if (throwOneKeyEntry?.GetValue(throwOneKey, null)
            is ConfigEntry<KeyboardShortcut> entry)
        {
          throwKey = entry.Value;
        }
      }
      return throwKey;
    }

    internal static bool KeyHeld(KeyboardShortcut key)
    {
      // True when the main key is down and each listed modifier is down. Other keys held at the
      // same time don't matter, and a shortcut without modifiers reduces to its main key.
      return Input.GetKey(key.MainKey)
          && key.Modifiers.All((KeyCode modifier) => Input.GetKey(modifier));
    }

    internal static bool KeyDown(KeyboardShortcut key)
    {
      // Only the main key has to go down this frame; the modifiers need only be held at that
      // moment. Pressing a modifier after the main key is already down does not fire it.
      return Input.GetKeyDown(key.MainKey)
          && key.Modifiers.All((KeyCode modifier) => Input.GetKey(modifier));
    }

    // StartAttack with the same argument Max Axe's own key handling uses;
    // Throwing marks our own calls so its prefixes leave them alone.
    internal static bool Throwing;
    /// <summary>
    /// The forced flag is set first, then Throwing, then the attack, whose second argument true
    /// asks for the secondary attack. The finally clears Throwing even if StartAttack throws, so no
    /// later check sees a leftover true. Without the throw plugin the FieldInfo is null, the write
    /// is skipped, and the attack still starts.
    /// </summary>
    internal static void Throw(Player player)
    {
      forceThrowingAttack?.SetValue(null, true);
      Throwing = true;
      try
      {
        player.StartAttack(null, true);
      }
      finally
      {
        Throwing = false;
      }
    }

    /// <summary>
    /// Harmony prefix for both IsKeyPressed and IsKeyReleased. When the call is on the throw key
    /// and ThorFlight, NjordCane or KvasirSkyArrow claims that key, it forces the result to false
    /// and returns false, so the original is skipped and the throw plugin sees neither press nor
    /// release. Any other instance, or no claim, returns true and the original runs.
    /// </summary>
    static bool ThrowOneKey_Prefix(object __instance, ref bool __result)
    {
      if (__instance == throwOneKey
          && (ThorFlight.HandlesThrowKey || NjordCane.HandlesThrowKey
              || KvasirSkyArrow.HandlesThrowKey))
      {
        __result = false;
        return false;
      }
      return true;
    }

    // Adds every club-skill hammer prefab to Max Axe's returnables list,
    // so vanilla, modded and later-loaded hammers all fly to the thrower.
    static void AddClubs(ObjectDB db)
    {
      // Does nothing without the list or the item table. Each prefab is matched by its own name,
      // which is what the list holds, and Contains keeps the list free of duplicates across the
      // several calls from Awake and both postfixes.
      if (returnables == null || db?.m_items == null)
      {
        return;
      }
      foreach (GameObject prefab in db.m_items)
      {
        // Unity's bool test on the prefab treats destroyed objects as null before GetComponent is
        // called. Prefabs without an ItemDrop are skipped.
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !IsHammer(drop.m_itemData, prefab.name)
            || returnables.Contains(prefab.name))
        {
          continue;
        }
        // Adds the prefab name, which can differ from the item's shown name.
        returnables.Add(prefab.name);
      }
    }
  }
}
