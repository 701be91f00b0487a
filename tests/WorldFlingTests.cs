using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Fling (ThorFling): a flung foe flies (as a ragdoll copy) and is set down again; a flung player is
    // flung on his own game by the fling RPC.
    public class WorldFlingTests
    {
        private static float Highest(Transform t, float seconds)
        {
            float top = t.position.y;
            for (int i = 0; i < seconds / Time.captureDeltaTime; i++)
            {
                Play.Frames(1);
                top = Mathf.Max(top, t.position.y);
            }
            return top;
        }

        [Fact]
        public void ThorsLeftFistFlingsATrollWhichLandsAgain()
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, GodItems.Gauntlets);
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 2.2f));
            Play.Seconds(0.6f);

            Play.Tap(KeyCode.Mouse0);   // the right cross
            Play.Seconds(1.3f);
            Play.Tap(KeyCode.Mouse0);   // the left hook flings

            Assert.True(Highest(troll.transform, 1.5f) > 1f);
            Play.Seconds(3f);
            Assert.False(ThorFling.Any);
            Assert.True(troll.transform.position.y < 0.3f);
            Assert.True(troll.transform.position.z > 4f);
            Assert.False(troll.IsDead());
        }

        [Fact]
        public void APlayerFlungByAnotherThorFliesOnHisOwnGameAndIsStunned()
        {
            Player me = Play.Start("njord");
            Player thor = (Player)Play.Spawn("Player", new Vector3(0f, 0f, -2f));
            thor.SetPlayerID(2, "Thor");
            Play.Frames(2);

            ThorFling.Launch(thor, me, new Vector3(0f, 7f, 5f));   // as the other Thor's game does

            Assert.True(Highest(me.transform, 1f) > 1f);
            Assert.True(me.transform.position.z > 2f);
            float z = me.transform.position.z;
            Play.Hold(KeyCode.S, 0.3f);
            Assert.True(me.transform.position.z >= z);
        }
    }
}
