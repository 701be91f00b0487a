/*
 * These tests play the remote holder's part by calling PvpHold.Take, Move and Drop with a spawned
 * second player. They then drive the local player with keys and check where he is, whether his
 * capsule collider is on and whether he can move. A last theory checks BaseAI.IsEnemy against the
 * PvP flags and a shared group set through Harmony.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // PvP hold (PvpHold): another player's grab of the local player comes by the hold RPC; the held body
    // follows the place the holder writes, its controls locked, until the Drop throws and stuns it.
    public class WorldPvpHoldTests
    {
        /// <summary>
        /// The spawned body gets player ID 2 and a name so it counts as a separate player, and two
        /// frames let it settle.
        /// </summary>
        private static Player Foe(Vector3 at)
        {
            Player foe = (Player)Play.Spawn("Player", at);
            foe.SetPlayerID(2, "Foe");
            Play.Frames(2);
            return foe;
        }

        [Fact]
        public void AHeldPlayerFollowsTheGripThenIsThrownAndStunned()
        {
            Player me = Play.Start("kvasir");
            Player foe = Foe(new Vector3(0f, 0f, 3f));

            // What the holder's game sends: the grab, then where the held body belongs.
            PvpHold.Take(foe, me);
            Play.Frames(10);
            // The grip is an offset in the holder's local space, turned into world space.
            Vector3 grip = foe.transform.TransformPoint(new Vector3(0.5f, 1.2f, 0.8f));
            PvpHold.Move(foe, me, grip, foe.transform.rotation);
            // Pressing W while held must not pull the body away from the grip; it stays within
            // 0.05.
            Play.Hold(KeyCode.W, 0.5f);

            Assert.True(Vector3.Distance(grip, me.transform.position) < 0.05f);
            Assert.False(me.GetComponent<CapsuleCollider>().enabled);

            // About 1.2 seconds after the drop W still moves nothing, and by about 1.7 seconds it
            // moves him more than 0.5, which fits the 1.5 passed here.
            PvpHold.Drop(foe, me, new Vector3(0f, 4f, -6f), 1.5f);
            Play.Frames(5);
            Assert.True(me.GetComponent<CapsuleCollider>().enabled);
            // The drop's velocity points toward negative z, so he lands behind the grip.
            Assert.True(me.transform.position.z < grip.z - 0.3f);
            Play.Seconds(1f);
            float z = me.transform.position.z;
            Play.Hold(KeyCode.W, 0.2f);
            Assert.True(me.transform.position.z <= z);

            Play.Seconds(0.5f);
            z = me.transform.position.z;
            Play.Hold(KeyCode.W, 0.5f);
            Assert.True(me.transform.position.z > z + 0.5f);
        }

        [Fact]
        public void TheHoldEndsWhenTheHolderDies()
        {
            Player me = Play.Start("thor");
            Player foe = Foe(new Vector3(0f, 0f, 3f));
            PvpHold.Take(foe, me);
            Play.Frames(10);

            // After a 1000-point hit on the holder, the local player walks forward freely and has
            // his collider back.
            foe.Damage(new HitData { m_damage = { m_damage = 1000f } });
            Play.Frames(2);
            Play.Hold(KeyCode.W, 0.5f);

            Assert.True(me.transform.position.z > 0.5f);
            Assert.True(me.GetComponent<CapsuleCollider>().enabled);
        }

        [Theory]
        [InlineData(true, true, "", true)]
        [InlineData(true, false, "", false)]
        [InlineData(true, true, "Raiders", false)]
        public void TwoPlayersAreFoesOnlyWithPvpOnBothAndNoSharedGroup(bool mine, bool theirs, string group, bool foes)
        {
            Player me = Play.Start("thor");
            Player other = Foe(new Vector3(0f, 0f, 3f));
            me.SetPVP(mine);
            other.SetPVP(theirs);
            // m_group is private and is set through reflection to the same string on both players;
            // an empty string counts as no shared group.
            Traverse.Create(me).Field("m_group").SetValue(group);
            Traverse.Create(other).Field("m_group").SetValue(group);

            Assert.Equal(foes, BaseAI.IsEnemy(me, other));
        }
    }
}
