using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Bubble ride (NjordBubble, BubbleFx): the water sphere's key held raises Njord in a bubble he
    // steers; attack stabs from it, secondary attack grabs, block slams it down, and the bubble
    // takes the hits meant for him.
    public class NjordDeepBubbleTests
    {
        private static Player Ride()
        {
            Player player = Play.Start("njord");
            Play.Hold(KeyCode.C, 1f); // held past 0.7 s, the cast sphere becomes the bubble
            Play.Seconds(2f);
            return player;
        }

        [Fact]
        public void HeldSphereKeyRaisesTheBubbleAndAttackStabsTheEnemyAimedAt()
        {
            Player player = Ride();
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 8f));

            Assert.True(NjordBubble.Active);
            Assert.NotNull(player.GetComponent<BubbleFx>());
            Assert.True(player.transform.position.y > 4f);

            player.SetLookDir((troll.GetCenterPoint() - player.GetEyePoint()).normalized);
            Play.Frames(1); // the camera turns with the look
            Play.Tap(KeyCode.Mouse0);
            Play.Seconds(0.6f);
            Assert.True(troll.GetHealth() < troll.GetMaxHealth());
        }

        [Fact]
        public void AHitOnNjordInTheBubbleLowersTheBubblesHealthNotHis()
        {
            Player player = Ride();
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 8f));
            string before = NjordBubble.HealthText;

            HitData hit = new HitData { m_point = player.GetCenterPoint(), m_dir = Vector3.back };
            hit.m_damage.m_blunt = 80f;
            hit.SetAttacker(troll);
            player.Damage(hit);
            Play.Frames(2);

            Assert.Equal(player.GetMaxHealth(), player.GetHealth());
            Assert.NotEqual(before, NjordBubble.HealthText);
        }

        [Fact]
        public void SecondaryAttackGrabsTheAimedEnemyAndBlockSlamsTheBubbleDown()
        {
            Player player = Ride();
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 8f));
            Character troll = Play.Spawn("Troll", new Vector3(3f, 0f, 0f));

            player.SetLookDir((greydwarf.GetCenterPoint() - player.GetEyePoint()).normalized);
            Play.Frames(1);
            Play.Tap(KeyCode.Mouse2);
            player.SetLookDir(Vector3.forward);
            Play.Seconds(1f);
            Assert.True(greydwarf.transform.position.y > 3f); // held up before the bubble

            Play.Tap(KeyCode.Mouse1);
            Play.Seconds(2.5f); // the bubble climbs, then drops onto the ground
            Assert.True(troll.GetHealth() < troll.GetMaxHealth());
        }
    }
}
