using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Thor's goat chariot: learnt when the Seeker Queen falls, built as a piece, driven with the
    // movement keys, and taken into the sky after an unbroken gallop (run key) that fills its charge.
    public class ThorGearChariotTests
    {
        // Placed as the hammer places a piece, two metres ahead, its knee wall toward the player.
        private static Chariot Build()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(Chariots.ThorName);
            return Object.Instantiate(prefab, new Vector3(0f, 0f, 2f), Quaternion.identity).GetComponent<Chariot>();
        }

        // Looking down at the chariot's front, the use key.
        private static void Board(Player player)
        {
            player.SetLookDir(new Vector3(0f, -0.3f, 1.2f));
            Play.Tap(KeyCode.E);
        }

        [Fact]
        public void KillingTheSeekerQueenTeachesThorTheChariot()
        {
            Player player = Play.Start("thor");
            // A boss gift given in an earlier world holds the next one back for 30 s.
            Play.Seconds(30f);
            Character queen = Play.Spawn("SeekerQueen", new Vector3(0f, 0f, 20f));
            HitData hit = new HitData();
            hit.m_damage.m_damage = 1e6f;
            queen.Damage(hit);
            Play.Seconds(6.5f);

            Assert.Contains(player.m_messages, m => m.Contains("build Thor's chariot"));
            Assert.Contains(player.GetBuildPieces(), p => p.name == Chariots.ThorName);
        }

        [Fact]
        public void AGallopOfChariotTakeoffSecondsTakesTheChariotIntoTheSky()
        {
            Player player = Play.Start("thor");
            Chariot chariot = Build();
            Play.Frames(1);
            Board(player);
            Assert.Same(chariot, player.GetDoodadController());

            Input.SetKey(KeyCode.W, true);
            Input.SetKey(KeyCode.LeftShift, true);
            try
            {
                float charge = 0f;
                int charging = 0;
                // The cart and its seated driver stay on the ground until it takes off.
                float low = 0f;
                for (int i = 0; i < 20 * 50 && !chariot.Airborne; i++)
                {
                    charge = Mathf.Max(charge, chariot.HudCharge);
                    charging += chariot.HudCharge > 0f ? 1 : 0;
                    low = Mathf.Min(low, chariot.transform.position.y, player.transform.position.y);
                    Play.Frames(1);
                }
                Assert.True(chariot.Airborne);
                Assert.True(low > -0.1f);
                Assert.True(charge > 0.9f);
                Assert.Equal(Plugin.ChariotTakeoffSeconds.Value, charging * Time.captureDeltaTime, 1);
                Assert.Contains(player.m_messages, m => m.Contains("up into the sky"));
            }
            finally
            {
                Input.SetKey(KeyCode.W, false);
                Input.SetKey(KeyCode.LeftShift, false);
            }
        }

        [Fact]
        public void OnlyThorMayDriveTheChariot()
        {
            Player player = Play.Start("njord");
            Chariot chariot = Build();
            Play.Frames(1);

            Board(player);

            Assert.Null(player.GetDoodadController());
            Assert.Contains(player.m_messages, m => m.Contains("Only Thor can drive"));
        }
    }
}
