using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Thrown-weapon lightning (NjordLightning): the hit of a two-handed weapon thrown by a wet Njord
    // calls a bolt onto the hit point that hurts and stuns the enemies around it.
    public class NjordDeepLightningTests
    {
        // Njord throws the weapon (Max Axe's throw key) at a troll with a greydwarf beside it and
        // another beyond the bolt's reach.
        private static (Character troll, Character bystander, Character far) Throw(bool wet, string weapon)
        {
            Player player = Play.Start("njord");
            if (wet)
            {
                player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
            }
            Play.Give(player, weapon);
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 6f));
            Character bystander = Play.Spawn("Greydwarf", new Vector3(3f, 0f, 6f));
            Character far = Play.Spawn("Greydwarf", new Vector3(-9f, 0f, 6f));
            Play.Frames(15); // the plug-in's god check lets Max Axe throw two-handed weapons
            Play.Tap(KeyCode.T);
            Play.Frames(40);
            return (troll, bystander, far);
        }

        [Fact]
        public void WetNjordsThrownSledgeCallsLightningOnEnemiesAroundTheHit()
        {
            (_, Character bystander, Character far) = Throw(true, "SledgeIron");

            // Only the bolt reaches the greydwarf beside the troll, and not past its radius.
            Assert.True(bystander.GetHealth() < bystander.GetMaxHealth());
            Assert.True(bystander.IsStaggering());
            Assert.Equal(far.GetMaxHealth(), far.GetHealth());
        }

        [Theory]
        [InlineData(false, "SledgeIron")]
        [InlineData(true, "StaffIceShards")]
        public void NoBoltWhenDryOrForAThrownStaff(bool wet, string weapon)
        {
            (Character troll, Character bystander, _) = Throw(wet, weapon);

            Assert.True(troll.GetHealth() < troll.GetMaxHealth()); // the weapon hit
            Assert.Equal(bystander.GetMaxHealth(), bystander.GetHealth());
        }
    }
}
