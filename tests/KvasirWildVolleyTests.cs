using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Kvasir's volley: attack right after a double jump with a bow.
    public class KvasirWildVolleyTests
    {
        // A Kvasir with a bow whose volley is ready (and a second past the last throttled message).
        private static Player BowKvasir()
        {
            Player player = Play.Start("kvasir");
            Play.Give(player, "Bow");
            Play.Seconds(Mathf.Max(1f, KvasirAbilities.VolleyCooldownLeft));
            return player;
        }

        private static ItemDrop.ItemData GiveArrows(Player player, int count)
        {
            ItemDrop.ItemData ammo = Play.Give(player, "ArrowWood", false);
            ammo.m_stack = count;
            return ammo;
        }

        // Jumps, jumps again in the air and attacks, then lands.
        private static void JumpTwiceAndAttack()
        {
            Play.Tap(KeyCode.Space);
            Play.Frames(3);
            Play.Tap(KeyCode.Space);
            Play.Tap(KeyCode.Mouse0);
            Play.Seconds(2f);
        }

        [Fact]
        public void AttackAfterADoubleJumpWithABowLoosesVolleyArrowsFromTheInventory()
        {
            Player player = BowKvasir();
            Character dwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 6f));
            float health = dwarf.GetHealth();
            ItemDrop.ItemData ammo = GiveArrows(player, 10);

            JumpTwiceAndAttack();

            Assert.Equal(10 - Plugin.VolleyArrows.Value, ammo.m_stack);
            Assert.True(dwarf.GetHealth() < health);
            Assert.True(KvasirAbilities.VolleyCooldownLeft > Plugin.VolleyCooldown.Value - 3f);
        }

        [Fact]
        public void WithoutArrowsTheVolleyCostsNoCooldownAndASecondVolleyWaitsForTheCooldown()
        {
            Player player = BowKvasir();
            JumpTwiceAndAttack();
            Assert.Contains(player.m_messages, m => m.Contains("ammo_arrows"));
            Assert.Equal(0f, KvasirAbilities.VolleyCooldownLeft);

            ItemDrop.ItemData ammo = GiveArrows(player, 10);
            JumpTwiceAndAttack();
            // The second attack, the volley cooling down, is a plain shot of one arrow.
            JumpTwiceAndAttack();
            Assert.Equal(10 - Plugin.VolleyArrows.Value - 1, ammo.m_stack);
            Assert.Contains(player.m_messages, m => m.StartsWith("Volley: ready in"));
        }
    }
}
