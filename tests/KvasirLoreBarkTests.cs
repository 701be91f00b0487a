/*
 * Both tests start a Kvasir and lower the bark recharge to five seconds inside try, restoring the
 * old value in finally. Each spawns a Greydwarf eight metres ahead, taps H and waits out ForgeTime
 * and WrapTime, then finds the RootBeast with FindObjectOfType. The first test mounts and
 * dismounts the beast. The second lets it fight a Troll and then strikes it directly.
 */
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Kvasir's honeyed bark (KvasirBark, RootBeast, RootBeastMesh, RootBeastRig): a tap of its key
    // forges the rune dagger, stabs the enemy in view and turns it into a creature of roots; near
    // that creature a tap climbs onto its shoulders, a jump climbs down.
    public class KvasirLoreBarkTests
    {
        // Kvasir takes the bark; a recharge left by another test has run out.
        internal static void TakeBark(Player player)
        {
            Play.Give(player, "KvasirHoneyBark");
            Play.Seconds(KvasirBark.CooldownLeft);
        }

        [Fact]
        public void HoneyBarkTapStabsTheEnemyIntoARootBeastThatKvasirThenRides()
        {
            Player player = Play.Start("kvasir");
            float recharge = Plugin.BarkCooldown.Value;
            Plugin.BarkCooldown.Value = 5f;
            try
            {
                Character greydwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 8f));
                TakeBark(player);
                Play.Tap(KeyCode.H);
                Play.Seconds(KvasirBark.ForgeTime + 0.5f);
                Assert.True(greydwarf.GetHealth() < greydwarf.GetMaxHealth());
                // A value above 4 of the 5 seconds set above shows the recharge began only lately,
                // not that it was left over from before the tap.
                Assert.True(KvasirBark.CooldownLeft > 4f);
                Play.Seconds(KvasirBark.WrapTime + 0.5f);

                // Unity's == treats the destroyed Greydwarf as null, so this checks the wrap
                // removed the stabbed enemy.
                Assert.True(greydwarf == null);
                RootBeast beast = Object.FindObjectOfType<RootBeast>();
                Assert.True(beast.OwnedBy(player));
                Assert.True(beast.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.vertexCount > 0);

                Play.Tap(KeyCode.H);
                Assert.True(KvasirBark.RidingOn(player, beast));
                // By the time the tap returns, the player must stand within 0.1 m of the beast's
                // Shoulders point.
                Assert.True(Vector3.Distance(player.transform.position, beast.Shoulders) < 0.1f);
                Play.Tap(KeyCode.Space);
                Assert.False(KvasirBark.Mounted);
            }
            finally
            {
                Plugin.BarkCooldown.Value = recharge;
            }
        }

        [Fact]
        public void TheRootBeastStrikesEnemiesForHimAndABlowThatWouldKillItSinksItInstead()
        {
            Player player = Play.Start("kvasir");
            float recharge = Plugin.BarkCooldown.Value;
            Plugin.BarkCooldown.Value = 5f;
            try
            {
                Play.Spawn("Greydwarf", new Vector3(0f, 0f, 8f));
                TakeBark(player);
                Play.Tap(KeyCode.H);
                // ForgeTime plus WrapTime plus a second lets both the stab and the wrap finish
                // before the beast is looked up.
                Play.Seconds(KvasirBark.ForgeTime + KvasirBark.WrapTime + 1f);
                RootBeast beast = Object.FindObjectOfType<RootBeast>();
                Character troll = Play.Spawn("Troll", beast.transform.position + beast.transform.forward * 4f);
                // Six seconds give the beast time to reach and strike the Troll spawned four
                // metres in front of it.
                Play.Seconds(6f);
                Assert.True(troll.GetHealth() < troll.GetMaxHealth());

                Character body = beast.GetComponent<Character>();
                // The 10000 blunt blow is meant to be lethal; the assertions then need the beast
                // to be Ending while its Character is not dead, so the killing blow turns into the
                // sinking rather than a death.
                HitData blow = new HitData { m_point = body.GetCenterPoint() };
                blow.m_damage.m_blunt = 10000f;
                blow.SetAttacker(troll);
                body.Damage(blow);
                Assert.True(beast.Ending);
                Assert.False(body.IsDead());
            }
            finally
            {
                Plugin.BarkCooldown.Value = recharge;
            }
        }
    }
}
