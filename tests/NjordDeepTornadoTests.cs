using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Tornado ride (NjordTornado): the tornado's key held after the cast lifts Njord into the funnel,
    // which he steers faster than it drifts, with the camera drawn back; a second press lets go.
    public class NjordDeepTornadoTests
    {
        // Casts the tornado, keeps its key held into the ride, then steers forward for a second.
        internal static float RideForward(Player player)
        {
            Play.Hold(KeyCode.Z, 0.6f);
            Play.Seconds(1.3f); // lifted into the funnel
            Assert.True(NjordTornado.Riding);
            float from = player.transform.position.z;
            Play.Hold(KeyCode.W, 1f);
            return player.transform.position.z - from;
        }

        private static float CooldownLeft(Player player)
        {
            StatusEffect cooldown = player.GetSEMan().GetStatusEffect("CooldownAbilityTornado");
            return cooldown.m_ttl - Traverse.Create(cooldown).Field("m_time").GetValue<float>();
        }

        [Fact]
        public void HeldTornadoKeyRidesTheFunnelWhichHeSteersAndLetsGoOnAPress()
        {
            Player player = Play.Start("njord");
            float moved = RideForward(player);

            Assert.True(player.transform.position.y > 4f);
            // 6 m/s of drift, 3.2 times more while he steers.
            Assert.InRange(moved, 20f, 30f);
            float camera = Vector3.Distance(GameCamera.instance.transform.position, player.GetEyePoint());
            Assert.Equal(Plugin.TornadoCameraDistance.Value, camera, 1);

            Play.Tap(KeyCode.Z);
            Assert.False(NjordTornado.Riding);
            Assert.Equal(Plugin.TornadoRideCooldown.Value, CooldownLeft(player), 0);
            Play.Seconds(2f); // the guard on his landing spot lapses before the next world
        }

        [Fact]
        public void ARideOverTheSeaIsFasterAndWaitsTheWaterCooldown()
        {
            Player player = Play.Start("njord");
            NjordDeepSea.Raise(5f);
            Play.Seconds(0.5f);
            float moved = RideForward(player);

            Assert.Contains(Loc.T("lad_tornado_sea"), player.m_messages);
            Assert.InRange(moved, 31f, 40f); // 1.4 times the ride on land
            Play.Tap(KeyCode.Z);
            Assert.Equal(Plugin.WaterTornadoCooldown.Value, CooldownLeft(player), 0);
            Play.Seconds(2f); // the guard on his landing spot lapses before the next world
        }
    }
}
