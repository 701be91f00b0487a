/*
 * Both tests start from CrouchingWithABow and drive the attack button with Play.Hold or
 * Input.SetKey, then read KvasirDisguise's static state and cooldown. The first holds attack past
 * DisguiseCastTime, checks the disguise on the player's ZDO, the DisguiseFx component and the
 * renderers, then jumps out of it. The second lets go early, then holds again and breaks the cast
 * with a hit.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Kvasir's disguise: crouching with a bow, block + attack held for the cast time takes the shape of
    // the land's scenery (ZoneSystem's vegetation).
    public class KvasirWildDisguiseTests
    {
        // A crouching Kvasir with a bow, his disguise ready, in a meadow where bushes grow.
        private static Player CrouchingWithABow()
        {
            Player player = Play.Start("kvasir");
            Play.Give(player, "Bow");
            Play.Seconds(KvasirDisguise.CooldownLeft);
            Play.Tap(KeyCode.LeftControl);
            Input.SetKey(KeyCode.Mouse1, true);
            // Block is still pressed on return, so each test must release Mouse1 itself.
            return player;
        }

        [Fact]
        public void HoldingBlockAndAttackForTheCastTimeTakesTheShapeOfABushUntilJump()
        {
            Player player = CrouchingWithABow();
            Play.Hold(KeyCode.Mouse0, Plugin.DisguiseCastTime.Value + 0.1f);
            Input.SetKey(KeyCode.Mouse1, false);
            Play.Frames(2);

            Assert.True(KvasirDisguise.Hidden);
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            // The ZDO stores the chosen shape as the stable hash of a prefab name, so it is
            // matched against the hashes of all Meadows vegetation prefabs rather than one name.
            Assert.Contains(zdo.GetInt(KvasirDisguise.Key), ZoneSystem.instance.m_vegetation
                .Where(v => v.m_biome.HasFlag(Heightmap.Biome.Meadows)).Select(v => v.m_prefab.name.GetStableHashCode()));
            Assert.True(player.GetComponent<DisguiseFx>().Hidden);
            Assert.All(player.GetComponentsInChildren<Renderer>(), r => Assert.True(r.forceRenderingOff));

            Play.Tap(KeyCode.Space);
            Play.Frames(1);
            Assert.False(KvasirDisguise.Active);
            Assert.Null(player.GetComponent<DisguiseFx>());
            float cooldown = Plugin.DisguiseCooldown.Value;
            // The range allows up to one second of the cooldown to have run down since the jump
            // ended the disguise.
            Assert.InRange(KvasirDisguise.CooldownLeft, cooldown - 1f, cooldown);
        }

        [Fact]
        public void LettingGoEarlyCostsNothingButAHitBreaksTheCastWithTheCooldown()
        {
            Player player = CrouchingWithABow();
            Play.Hold(KeyCode.Mouse0, 1f);
            Assert.False(KvasirDisguise.Active);
            // A release before the cast time ends the attempt without starting the cooldown, so
            // CooldownLeft stays at zero.
            Assert.Equal(0f, KvasirDisguise.CooldownLeft);

            Input.SetKey(KeyCode.Mouse0, true);
            Play.Frames(5);
            Assert.True(KvasirDisguise.Active);
            // A bare five-point blunt hit with no attacker is enough to break the cast; afterwards
            // the full cooldown must be running.
            player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5f } });
            Play.Frames(1);
            Input.SetKey(KeyCode.Mouse0, false);
            Input.SetKey(KeyCode.Mouse1, false);

            Assert.False(KvasirDisguise.Active);
            float cooldown = Plugin.DisguiseCooldown.Value;
            Assert.InRange(KvasirDisguise.CooldownLeft, cooldown - 1f, cooldown);
            Assert.Contains("The hit broke off your disguise.", player.m_messages);
        }
    }
}
