using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Jarngreipr: the gauntlets' punches with empty hands, and the tree grab they allow (tear a tree
    // out with the use key, hurl the log with block).
    public class ThorGearGauntletTests
    {
        private static Player Gloved()
        {
            Player player = Play.Start("thor");
            Play.Give(player, "ThorJarngreipr");
            Play.Seconds(0.6f);
            return player;
        }

        // A right cross lands about a second after the press: GauntletDamage (10) at demigod level 0,
        // times the mod's damage balance.
        [Fact]
        public void EmptyHandedAttackInJarngreiprThrowsARightCross()
        {
            Player player = Gloved();
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 1.6f));

            Play.Tap(KeyCode.Mouse0);
            Play.Seconds(0.8f);
            Assert.Equal(troll.GetMaxHealth(), troll.GetHealth());
            Play.Seconds(0.4f);

            Assert.Equal(Plugin.GauntletDamage.Value * Plugin.Balance, troll.GetMaxHealth() - troll.GetHealth(), 2);
        }

        // A press while a blow is under way is swallowed: no second blow, no vanilla swing.
        [Fact]
        public void AttackDuringABlowStartsNothingMore()
        {
            Player player = Gloved();
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 1.6f));

            Play.Tap(KeyCode.Mouse0);
            Play.Seconds(0.3f);
            Play.Tap(KeyCode.Mouse0);
            Play.Seconds(2.5f);

            Assert.Equal(Plugin.GauntletDamage.Value * Plugin.Balance, troll.GetMaxHealth() - troll.GetHealth(), 2);
        }

        [Fact]
        public void UseKeyTearsOutATreeAndBlockHurlsTheLogAtAnEnemy()
        {
            Player player = Gloved();
            GameObject tree = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), new Vector3(0f, 0f, 2f), Quaternion.identity);
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 12f));

            for (int i = 0; i < 15 && tree != null; i++)
            {
                Play.Tap(KeyCode.E);
            }
            Assert.True(tree == null);
            Play.Seconds(1.4f);

            Play.Tap(KeyCode.Mouse1);
            Play.Seconds(2f);

            Assert.True(troll.GetHealth() < troll.GetMaxHealth());
        }
    }
}
