/*
 * Forces a thunderstorm when a given point lies within 1000 m of the local player, and ends it
 * once its time runs out. Begin starts or extends the storm. Tick must be called repeatedly to
 * restore the saved environment. Active, true while an end time is set, drives both wind
 * overrides.
 */
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Forces a thunderstorm when the local player is near. While it lasts, wind intensity and
/// force are overridden; afterwards the previously forced environment is restored.
/// </summary>
internal static class StormControl
{
    /// <summary>
    /// Reads EnvMan's private forced-environment name so it can be put back afterwards.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnvMan, string> forceEnv =
        AccessTools.FieldRefAccess<EnvMan, string>("m_forceEnv");

    private const float Reach = 1000f;
    private static float until;
    private static string saved;

    public static bool Active => until > 0f;

    public static void Begin(Vector3 center, float seconds = 0f)
    {
        var local = Player.m_localPlayer;
        if (EnvMan.instance == null || local == null ||
            Vector3.Distance(local.transform.position, center) > Reach)
            return;
        // Saves only when no storm is running, so extending a storm never records the storm itself
        // as the environment to restore.
        if (until <= 0f)
            saved = forceEnv(EnvMan.instance);
        // A positive duration overrides the configured one, and every call restarts the timer from
        // now.
        until = Time.time + (seconds > 0f ? seconds : Plugin.StormDuration.Value);
        EnvMan.instance.SetForceEnvironment("ThunderStorm");
    }

    public static void Tick()
    {
        if (until > 0f && Time.time >= until)
        {
            // Cleared first, so Active turns false for the wind patches.
            until = 0f;
            EnvMan.instance?.SetForceEnvironment(saved ?? "");
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetWindIntensity))]
    private static class EnvMan_GetWindIntensity_Patch
    {
        private static void Postfix(ref float __result)
        {
            if (Active)
                __result = 1f;
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetWindForce))]
    private static class EnvMan_GetWindForce_Patch
    {
        private static void Postfix(EnvMan __instance, ref Vector3 __result)
        {
            if (Active)
                __result = __instance.GetWindDir();
        }
    }
}
