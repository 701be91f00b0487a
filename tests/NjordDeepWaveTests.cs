/*
 * Exercises the ship wave with real input: each test starts a world as a god, raises the sea to 5
 * m and builds a hull with a helm that the player takes. It then holds Left Shift for a span of
 * frames and reads the outcome from the ship's height and speed, the demigod energy and skill, and
 * a shelter time kept on the ship's ZDO.
 */
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Ship wave (NjordWave): Shift held by Njord at a ship's helm lifts the ship on a wave and
    // pushes it on, for energy, sheltering its hull.
    public class NjordDeepWaveTests
    {
        // A ship afloat (hull and helm) whose helm the player uses, as pressing Use at it would.
        private static Ship AtTheHelm(Player player)
        {
            GameObject hull = new GameObject("Karve");
            // The hull starts at y 5, level with the raised sea, which is the height the lift is
            // measured from.
            hull.transform.position = new Vector3(0f, 5f, 4f);
            hull.AddComponent<ZNetView>();
            hull.AddComponent<Rigidbody>();
            Ship ship = hull.AddComponent<Ship>();
            GameObject wheel = new GameObject("wheel");
            wheel.transform.SetParent(hull.transform, false);
            wheel.transform.localPosition = new Vector3(0f, 1f, -3f);
            ShipControlls helm = wheel.AddComponent<ShipControlls>();
            helm.m_ship = ship;
            // Interact takes the helm directly, and the two frames let the hand-over settle before
            // Shift is pressed.
            helm.Interact(player, false, false);
            Play.Frames(2);
            return ship;
        }

        // One energy a second, two a second once held past WaveDoubleCostAfter.
        [Theory]
        [InlineData(5f, 2)]
        [InlineData(0f, 4)]
        public void ShiftAtTheHelmLiftsAndPushesTheShipForEnergy(float doubleAfter, int spent)
        {
            Player player = Play.Start("njord");
            NjordDeepSea.Raise(5f);
            Ship ship = AtTheHelm(player);
            int energy = NjordDeepSea.Demigod(player).Energy;
            float saved = Plugin.WaveDoubleCostAfter.Value;
            // The setting is global, so finally puts it back for the tests that follow.
            Plugin.WaveDoubleCostAfter.Value = doubleAfter;
            try
            {
                Input.SetKey(KeyCode.LeftShift, true);
                // With doubleAfter 5 this hold never reaches the doubled rate and costs 2; with 0
                // it is doubled from the start, and the same hold costs 4.
                Play.Frames(90);
                Input.SetKey(KeyCode.LeftShift, false);
                Play.Frames(1);
            }
            finally
            {
                Plugin.WaveDoubleCostAfter.Value = saved;
            }

            Assert.True(ship.transform.position.y > 5f + 3f);
            Assert.True(ship.GetSpeed() > 2f);
            Assert.Equal(energy - spent, NjordDeepSea.Demigod(player).Energy);
            Assert.True(player.GetSkillLevel(NorseDemigods.NorseDemigods.Instance.SkillDemigod) > 0f);
            // The shelter is a time stored on the hull's ZDO under lad_wave_safe, and it must
            // still lie ahead of the server clock after release.
            float safeUntil = ship.GetComponent<ZNetView>().GetZDO().GetFloat("lad_wave_safe".GetStableHashCode(), 0f);
            Assert.True(safeUntil > ZNet.instance.GetTimeSeconds());
        }

        [Theory]
        [InlineData("thor")]
        [InlineData("njord")]
        public void TheWaveNeedsNjordAndStopsWhenHisEnergyIsSpent(string god)
        {
            Player player = Play.Start(god);
            NjordDeepSea.Raise(5f);
            Ship ship = AtTheHelm(player);
            NorseDemigods.SE_Demigod demigod = NjordDeepSea.Demigod(player);
            // Leaves exactly one energy: Thor keeps it, while Njord spends it and is then stopped.
            demigod.RemoveEnergy(demigod.Energy - 1);

            Input.SetKey(KeyCode.LeftShift, true);
            Play.Seconds(1.2f);
            bool active = NjordWave.Active;
            Input.SetKey(KeyCode.LeftShift, false);
            Play.Frames(1);

            Assert.False(active);
            Assert.Equal(god == "njord", player.m_messages.Contains(Loc.T("lad_no_energy")));
            Assert.Equal(god == "njord" ? 0 : 1, demigod.Energy);
        }
    }
}
