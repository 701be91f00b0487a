/*
 * Each test starts a world as Njord with the cane, shortens the Plugin settings it needs and puts
 * the old values back in finally, so an assert that throws still leaves later tests on the
 * defaults. The sea comes from NjordSea.Flood, and a parting is checked two ways:
 * WaterHoles.Inside at a point, and the height of the nearest vertex of the flooded surface mesh.
 * Before a key is pressed, the cane's lock and any cooldown left by an earlier test are waited
 * out, with a fixed wait or NjordSea.WaitOut.
 */
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Njord's cane: part the sea (attack), cold wave (secondary attack), summon storm (block), the
    // frost sphere (throw key tap, then Use on it) and the cane's own handling (walk, throw key).
    public class NjordSeaCaneTests
    {
        /// <summary>
        /// The flood's grid has a vertex every 5 m, so (0,25) and (15,25) are vertices: the first,
        /// straight ahead of him, must sink below 0, and the second, 15 m to the side, must stay at
        /// the sea's 5 m. Both are compared to 3 decimal places.
        /// </summary>
        [Fact]
        public void CaneAttackPartsTheSeaAheadUntilPartDurationEnds()
        {
            Player player = Play.Start("njord");
            MeshFilter sea = NjordSea.Flood(5f);
            Play.Give(player, "NjordCane");
            float duration = Plugin.PartDuration.Value;
            // Three seconds lets the corridor's closing be seen inside the test.
            Plugin.PartDuration.Value = 3f;
            try
            {
                // A press from an earlier world may still hold the 1 s between partings.
                Play.Seconds(1.1f);
                // Tap holds Mouse0 for one frame, releases it and runs one more frame; the two
                // frames after it let the parting reach the water before it is checked.
                Play.Tap(KeyCode.Mouse0);
                Play.Frames(2);

                // A corridor PartLength long and PartWidth wide, from his feet forward.
                Assert.True(WaterHoles.Inside(new Vector3(0f, 0f, 45f)));
                Assert.False(WaterHoles.Inside(new Vector3(15f, 0f, 25f)));
                Assert.True(NjordSea.SurfaceAt(sea, 0f, 25f) < 0f);
                Assert.Equal(5f, NjordSea.SurfaceAt(sea, 15f, 25f), 3);

                // Seconds runs ceil(3 / captureDeltaTime) frames, so at least the shortened
                // PartDuration has passed when the corridor and the vertex are checked again.
                Play.Seconds(3f);
                Assert.False(WaterHoles.Inside(new Vector3(0f, 0f, 25f)));
                Assert.Equal(5f, NjordSea.SurfaceAt(sea, 0f, 25f), 3);
            }
            finally
            {
                Plugin.PartDuration.Value = duration;
            }
        }

        /// <summary>
        /// No Flood has been called before the first tap, so that strike finds no water and must
        /// give only the message. Once the sea is up he parts forward, right and back, 1.1 s apart
        /// so each clears the 1 s between partings. The forward corridor is then about 3.3 s old,
        /// under the 4 s PartDuration, so only PartMax 2 can have closed it.
        /// </summary>
        [Fact]
        public void PartingOnDryLandPartsNothingAndBeyondPartMaxTheOldestCorridorCloses()
        {
            Player player = Play.Start("njord");
            Play.Give(player, "NjordCane");
            int max = Plugin.PartMax.Value;
            float duration = Plugin.PartDuration.Value;
            Plugin.PartMax.Value = 2;
            Plugin.PartDuration.Value = 4f;
            try
            {
                Play.Seconds(1.1f);
                Play.Tap(KeyCode.Mouse0);
                Assert.Contains(Loc.T("lad_cane_no_water"), player.m_messages);
                Assert.False(WaterHoles.Inside(new Vector3(0f, 0f, 25f)));

                NjordSea.Flood(5f);
                foreach (Vector3 dir in new[] { Vector3.forward, Vector3.right, Vector3.back })
                {
                    Play.Seconds(1.1f);
                    // Both the look direction and the rotation are set, so the three corridors run
                    // along +z, +x and -z; the points 25 m out on each axis sit inside them.
                    NjordSea.Face(player, dir);
                    Play.Tap(KeyCode.Mouse0);
                }
                Assert.False(WaterHoles.Inside(new Vector3(0f, 0f, 25f)));
                Assert.True(WaterHoles.Inside(new Vector3(25f, 0f, 0f)));
                Assert.True(WaterHoles.Inside(new Vector3(0f, 0f, -25f)));
            }
            finally
            {
                Plugin.PartMax.Value = max;
                Plugin.PartDuration.Value = duration;
            }
        }

        /// <summary>
        /// The troll stands 20 m ahead. The checks fall at 1.2 s (frozen), 1.7 s (still in place)
        /// and 2.7 s (floes gone) after the tap, the last past the 2 s IceDuration.
        /// </summary>
        [Fact]
        public void CaneSecondaryAttackSendsAColdWaveThatFreezesEnemiesAndRaisesFloes()
        {
            Player player = Play.Start("njord");
            NjordSea.Flood(5f);
            Play.Give(player, "NjordCane");
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 20f));
            float cooldown = Plugin.IceCooldown.Value, duration = Plugin.IceDuration.Value;
            Plugin.IceCooldown.Value = 3f;
            Plugin.IceDuration.Value = 2f;
            try
            {
                // A parting or cold wave from an earlier world may still hold the cane's lock (0.7 s at most).
                Play.Seconds(0.8f);
                // WaitOut runs frames only when time is left, for that time plus 0.1 s.
                NjordSea.WaitOut(() => NjordCane.IceCooldownLeft);
                Play.Tap(KeyCode.Mouse2);
                Play.Seconds(1.2f);

                // Frozen solid: told to walk, the troll stays where it is.
                Assert.NotNull(troll.GetComponent<FrozenFx>());
                Vector3 at = troll.transform.position;
                troll.SetMoveDir(Vector3.back);
                Play.Seconds(0.5f);
                Vector3 moved = troll.transform.position - at;
                // Height is dropped so that only walking counts, not the body settling on the
                // ground.
                moved.y = 0f;
                Assert.True(moved.magnitude < 0.05f);
                // Floes ride the sea ahead of him, and break when IceDuration is over.
                Floating[] floes = Object.FindObjectsByType<Floating>(FindObjectsSortMode.None);
                Assert.NotEmpty(floes);
                // He stands at the origin facing +z, so a floe ahead has z above 5.
                Assert.All(floes, f => Assert.True(f.transform.position.z > 5f));
                Play.Seconds(1f);
                Assert.Empty(Object.FindObjectsByType<Floating>(FindObjectsSortMode.None));
            }
            finally
            {
                Plugin.IceCooldown.Value = cooldown;
                Plugin.IceDuration.Value = duration;
            }
        }

        [Fact]
        public void CaneBlockPoundsUpAStormThatForcesThunderAndWindUntilStormDurationEnds()
        {
            Player player = Play.Start("njord");
            Play.Give(player, "NjordCane");
            float cooldown = Plugin.StormCooldown.Value, duration = Plugin.StormDuration.Value;
            Plugin.StormCooldown.Value = 5f;
            Plugin.StormDuration.Value = 3f;
            try
            {
                // A parting or cold wave from an earlier world may still hold the cane's lock (0.7 s at most).
                Play.Seconds(0.8f);
                NjordSea.WaitOut(() => NjordCane.StormCooldownLeft);
                Play.Tap(KeyCode.Mouse1);
                // One second after the block the weather is still Clear and at two seconds it is
                // ThunderStorm. The last check comes 5 s after the block, past the 3 s
                // StormDuration.
                Play.Seconds(1f);
                Assert.Equal("Clear", EnvMan.instance.GetCurrentEnvironment().m_name);
                Play.Seconds(1f);

                Assert.Equal("ThunderStorm", EnvMan.instance.GetCurrentEnvironment().m_name);
                Assert.Equal(1f, EnvMan.instance.GetWindIntensity());
                // At full intensity the wind force must equal the wind direction itself.
                Assert.Equal(EnvMan.instance.GetWindDir(), EnvMan.instance.GetWindForce());
                Assert.Contains(Loc.T("lad_cane_ocean_angry"), player.m_messages);

                Play.Seconds(3f);
                Assert.Equal("Clear", EnvMan.instance.GetCurrentEnvironment().m_name);
                Assert.True(EnvMan.instance.GetWindIntensity() < 1f);
            }
            finally
            {
                Plugin.StormCooldown.Value = cooldown;
                Plugin.StormDuration.Value = duration;
            }
        }

        [Theory]
        [InlineData(KeyCode.Mouse2, "lad_cd_ice_wave")]
        [InlineData(KeyCode.Mouse1, "lad_cd_storm")]
        public void CaneStrikeWithinItsCooldownOnlyTellsTheTimeLeft(KeyCode key, string message)
        {
            Player player = Play.Start("njord");
            Play.Give(player, "NjordCane");
            float ice = Plugin.IceCooldown.Value, storm = Plugin.StormCooldown.Value, duration = Plugin.StormDuration.Value;
            // Both cooldowns are 5 s, and the 1 s StormDuration lets the storm end within the 2 s
            // wait. After the first strike and that wait 5 − 2 = 3 s are left, so the message
            // built with 3 must be absent after the first strike and appear only after the second
            // press.
            Plugin.IceCooldown.Value = Plugin.StormCooldown.Value = 5f;
            Plugin.StormDuration.Value = 1f;
            try
            {
                // A parting or cold wave from an earlier world may still hold the cane's lock (0.7 s at most).
                Play.Seconds(0.8f);
                // The larger of the two is waited out, so either key starts with no cooldown.
                NjordSea.WaitOut(() => Mathf.Max(NjordCane.IceCooldownLeft, NjordCane.StormCooldownLeft));
                Play.Tap(key);
                Play.Seconds(2f);
                Assert.DoesNotContain(Loc.T(message, 3), player.m_messages);
                Play.Tap(key);
                Assert.Contains(Loc.T(message, 3), player.m_messages);
            }
            finally
            {
                Plugin.IceCooldown.Value = ice;
                Plugin.StormCooldown.Value = storm;
                Plugin.StormDuration.Value = duration;
            }
        }

        [Fact]
        public void ThrowKeyTapWithTheCaneRaisesAFrostSphereThatUseBreaksAndKeepsAndAHoldBreaks()
        {
            Player player = Play.Start("njord");
            Play.Give(player, "NjordCane");
            NjordSea.WaitOut(() => NjordFrost.CooldownLeft);
            Play.Tap(KeyCode.T);
            Play.Frames(2);

            FrostSphere sphere = Object.FindObjectsByType<FrostSphere>(FindObjectsSortMode.None)[0];
            // The sphere must stand 2 m ahead of him, within 1 cm, and a point 30 m to its side
            // must be inside the dry ring around it.
            Assert.True(Vector3.Distance(new Vector3(0f, 0f, 2f), sphere.transform.position) < 0.01f);
            Assert.Contains(Loc.T("lad_frost_sea_back"), player.m_messages);
            Assert.True(WaterHoles.Inside(sphere.transform.position + Vector3.right * 30f));

            // Use on the standing sphere starts its crack; Use again keeps it.
            ZDO zdo = sphere.GetComponent<ZNetView>().GetZDO();
            Play.Tap(KeyCode.E);
            Assert.True(FrostSphere.IsCracking(zdo));
            Assert.Contains(Loc.T("lad_frost_breaking"), player.m_messages);
            Play.Frames(2);
            Play.Tap(KeyCode.E);
            Assert.False(FrostSphere.IsCracking(zdo));
            Assert.Contains(Loc.T("lad_frost_kept"), player.m_messages);

            // A long hold of the throw key breaks it within a heartbeat: the dry ring goes.
            Play.Hold(KeyCode.T, 0.7f);
            Assert.Contains(Loc.T("lad_frost_broken"), player.m_messages);
            Play.Seconds(1.5f);
            Assert.False(WaterHoles.Inside(sphere.transform.position + Vector3.right * 30f));
        }

        [Fact]
        public void CaneWalksAtCaneWalkSpeedWithoutRunningAndKeepsTheThrowKeyFromMaxAxe()
        {
            Player player = Play.Start("njord");
            ItemDrop.ItemData cane = Play.Give(player, "NjordCane");
            Play.Seconds(0.3f);
            // Max Axe throws two-handed weapons for Njord.
            Assert.True(neobotics.ValheimMods.Cfg.allow2Handed.Value);

            // Shift is held as well as W, so a run that sped him up would leave the range. The
            // speed is read while both keys are still down; with m_speed 4 and CaneWalkSpeed 0.5
            // it must lie between 1.8 and 2.2.
            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.W, true);
            Play.Seconds(1f);
            float speed = player.GetComponent<Rigidbody>().linearVelocity.magnitude;
            Input.SetKey(KeyCode.W, false);
            Input.SetKey(KeyCode.LeftShift, false);
            Assert.InRange(speed, 0.9f * player.m_speed * Plugin.CaneWalkSpeed.Value, 1.1f * player.m_speed * Plugin.CaneWalkSpeed.Value);

            // A long hold of the throw key breaks frozen seas instead; the cane stays in hand.
            Play.Hold(KeyCode.T, 0.8f);
            Play.Frames(5);
            Assert.Same(cane, player.RightItem);
            Assert.Contains(Loc.T("lad_frost_none"), player.m_messages);
        }
    }
}
