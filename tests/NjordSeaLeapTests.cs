/*
 * Drives Njord's wet moves by holding mouse buttons through real frames. Block with a held attack
 * starts a leap charge, and where the leap ends depends on the sea level, how long the attack is
 * held and what stands where he lands. Keys and changed settings are restored in finally blocks,
 * so a failed assertion leaks no input or config into the next world. One test also checks that
 * starting a new world ends a water walk and a tornado ride.
 */
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Njord's harpoon leap (a slam held while wet), its dive and water walk over deep water, and his
    // rope swing (block and secondary attack while wet).
    public class NjordSeaLeapTests
    {
        /// <summary>Block, then attack held: the slam, and while wet the charge behind it.</summary>
        private static void HoldSlam()
        {
            // Clears cooldowns, a broken guard and remembered guard hits left from an earlier
            // world, any of which could change or refuse the held attack.
            NjordSea.FreshTentacles();
            Input.SetKey(KeyCode.Mouse1, true);
            Play.Frames(2);
            // Block is held two frames first, so the held attack is taken as a slam from a block.
            Input.SetKey(KeyCode.Mouse0, true);
            Play.Seconds(0.9f);
        }

        private static void LetGo()
        {
            Input.SetKey(KeyCode.Mouse0, false);
            Input.SetKey(KeyCode.Mouse1, false);
        }

        [Fact]
        public void SlamHeldWhileWetChargesAHarpoonLeapThatSmashesWhereItLands()
        {
            Player player = Play.Start("njord");
            // A sea at 0.5 is the wet case; the dry case below floods to -30, far beneath him.
            NjordSea.Flood(0.5f);
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 19f));
            try
            {
                HoldSlam();
                Assert.True(NjordLeap.Charging);
                Play.Seconds(Plugin.LeapChargeTime.Value);
                LetGo();
                Play.Seconds(0.3f);
                Assert.True(player.transform.position.y > 1f);
                // The troll's 600 health minus one landing slam at his level, worked out by Blow
                // as (base + per-level × level) × Balance.
                float health = 600f - NjordSea.Blow(player, Plugin.LandSlamDamage.Value);

                // Flung forward, he lands on the troll with the landing slam, and the leap ends.
                Play.Seconds(2f);
                Assert.False(NjordLeap.Busy);
                Assert.True(player.transform.position.z > 12f);
                Assert.Equal(health, troll.GetHealth(), 2);
                // Full health shows that the landing cost him nothing.
                Assert.Equal(100f, player.GetHealth());
            }
            finally
            {
                LetGo();
            }
        }

        [Theory]
        [InlineData(-30f, 1.2f)]
        [InlineData(0.5f, 0.5f)]
        public void HeldSlamLeapsNowhereWhenDryOrLetGoBeforeLeapChargeTime(float sea, float heldShare)
        {
            Player player = Play.Start("njord");
            NjordSea.Flood(sea);
            try
            {
                HoldSlam();
                Play.Seconds(Plugin.LeapChargeTime.Value * heldShare);
                LetGo();
                Play.Seconds(1f);
                Assert.False(NjordLeap.Busy);
                Assert.True(player.transform.position.magnitude < 0.5f);
            }
            finally
            {
                LetGo();
            }
        }

        [Fact]
        public void LeapOverDeepWaterDivesAndWalksTheSeaForWaterWalkTime()
        {
            Player player = Play.Start("njord");
            NjordSea.Flood(5f);
            float walk = Plugin.WaterWalkTime.Value;
            // Shortened for the test and put back in finally.
            Plugin.WaterWalkTime.Value = 0.5f;
            try
            {
                Play.Seconds(1f);
                HoldSlam();
                Play.Seconds(Plugin.LeapChargeTime.Value);
                LetGo();
                Play.Seconds(1.5f);

                // Up out of the dive, he strides on the surface instead of swimming.
                Assert.True(NjordLeap.WaterWalking);
                Assert.True(player.transform.position.y > 5f);
                Input.SetKey(KeyCode.W, true);
                Play.Seconds(1f);
                Input.SetKey(KeyCode.W, false);
                // Holding W for a second carries him more than 8 m along +z across the water.
                Assert.True(player.transform.position.z > 8f);
                Play.Seconds(NjordLeap.WalkTime);
                Assert.False(NjordLeap.Busy);
            }
            finally
            {
                LetGo();
                Plugin.WaterWalkTime.Value = walk;
            }
        }

        [Fact]
        public void LeavingTheWorldMidWaterWalkOrRideEndsThemAndStartsNoCooldown()
        {
            Player player = Play.Start("njord");
            NjordSea.Flood(5f);
            float slammed;
            try
            {
                Play.Seconds(1f);
                HoldSlam();
                // The slam's start time bounds how much of its own cooldown can remain after the
                // world change.
                slammed = Time.time;
                Play.Seconds(Plugin.LeapChargeTime.Value);
                LetGo();
                Play.Seconds(1.5f);
                Assert.True(NjordLeap.WaterWalking);
            }
            finally
            {
                LetGo();
            }
            // A new world is started while he is still walking on the water.
            player = Play.Start("njord");
            Play.Seconds(0.5f);
            Assert.False(NjordLeap.Busy);
            // Only the slam's own cooldown runs on; the one the leap held is not started.
            Assert.True(NjordTentacles.CooldownLeft <= Plugin.TentacleCooldown.Value - (Time.time - slammed));
            Assert.True(player.transform.position.magnitude < 0.5f);

            // The same check for a tornado ride: one started here must not survive the next Start.
            NjordDeepTornadoTests.RideForward(player);
            Play.Start("njord");
            Assert.False(NjordTornado.Riding);
        }

        [Fact]
        public void BlockAndSecondaryAttackWhileWetSwingsOnARopeCaughtOnATallPillar()
        {
            Player player = Play.Start("njord");
            NjordSea.Flood(0.5f);
            GameObject pillar = new GameObject("pillar");
            pillar.transform.position = new Vector3(0f, 10f, 18f);
            // A 2 × 20 × 2 box centred at y 10 rises from the ground to 20 m, 18 m ahead along +z.
            pillar.AddComponent<BoxCollider>().size = new Vector3(2f, 20f, 2f);
            try
            {
                // A swing cooldown carried over from an earlier world would refuse the press.
                NjordSea.WaitOut(() => NjordSwing.CooldownLeft);
                Input.SetKey(KeyCode.Mouse1, true);
                // The middle button, tapped while block is held, is the secondary attack that
                // starts the swing.
                Play.Tap(KeyCode.Mouse2);
                Input.SetKey(KeyCode.Mouse1, false);
                Assert.True(NjordSwing.Active);
                Play.Seconds(NjordSwing.ChargeTime + 0.3f);
                Assert.True(player.transform.position.y > 3f);

                // Attack held in the air catches the pillar; let go, he drops and lands unhurt.
                Input.SetKey(KeyCode.Mouse0, true);
                Play.Seconds(0.5f);
                // Catching the pillar spends one of the MaxSwings.
                Assert.Equal(NjordSwing.MaxSwings - 1, NjordSwing.SwingsLeft);
                Input.SetKey(KeyCode.Mouse0, false);
                Play.Seconds(5f);
                Assert.False(NjordSwing.Active);
                Assert.Equal(100f, player.GetHealth());
                // The cooldown is running once the swing is over.
                Assert.True(NjordSwing.CooldownLeft > 0f);
            }
            finally
            {
                Input.SetKey(KeyCode.Mouse0, false);
                Input.SetKey(KeyCode.Mouse1, false);
            }
        }
    }
}
