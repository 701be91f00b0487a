using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Kvasir's ball of earth (KvasirEarthBall, EarthBallFx, EarthBallArt, NoLoot): holding the
    // honeyed bark's key gathers it round him; it takes the blows meant for him, holds together for
    // its time at most, and what it smashes drops no loot.
    public class KvasirLoreEarthBallTests
    {
        // Kvasir takes the bark and holds its key until the ball forms.
        internal static void FormBall(Player player)
        {
            Play.Give(player, "KvasirHoneyBark");
            Play.Seconds(KvasirEarthBall.CooldownLeft);
            Play.Hold(KeyCode.H, KvasirEarthBall.HoldTime + KvasirEarthBall.GatherTime + 0.2f);
        }

        [Fact]
        public void HeldBarkKeyFormsABallThatTakesTheBlowsAndBreaksAfterItsTimeIntoTheRecharge()
        {
            Player player = Play.Start("kvasir");
            float duration = Plugin.EarthBallDuration.Value, recharge = Plugin.EarthBallCooldown.Value;
            Plugin.EarthBallDuration.Value = 2f;
            Plugin.EarthBallCooldown.Value = 5f;
            try
            {
                FormBall(player);
                Assert.True(KvasirEarthBall.InBall);
                Assert.Contains(Object.FindObjectsOfType<MeshFilter>(), f => f.transform.parent != null
                    && f.transform.parent.name == "kvasir_earth_ball_visual" && f.sharedMesh.vertexCount > 0);
                Assert.Equal(Plugin.EarthBallHealth.Value, KvasirEarthBall.Health);

                Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 30f));
                HitData hit = new HitData { m_point = player.GetCenterPoint() };
                hit.m_damage.m_blunt = 100f;
                hit.SetAttacker(troll);
                player.Damage(hit);
                Assert.True(KvasirEarthBall.Health < Plugin.EarthBallHealth.Value);
                Assert.Equal(player.GetMaxHealth(), player.GetHealth());

                Play.Seconds(2f);
                Assert.False(KvasirEarthBall.InBall);
                Assert.True(KvasirEarthBall.CooldownLeft > 4f);
                // Back on his feet, the held key forms no ball while it recharges; he is told how long.
                for (int i = 0; i < 200 && !player.IsOnGround(); i++)
                {
                    Play.Frames(1);
                }
                Play.Hold(KeyCode.H, 1f);
                Assert.False(KvasirEarthBall.Busy);
                Assert.Contains(player.m_messages, m => m.StartsWith(Loc.T("lad_cd_earthball").Split('{')[0]));
            }
            finally
            {
                Plugin.EarthBallDuration.Value = duration;
                Plugin.EarthBallCooldown.Value = recharge;
            }
        }

        // A pot with an arrow in it, standing ahead of Kvasir.
        internal static Destructible Pot(Vector3 at)
        {
            GameObject pot = new GameObject("pot");
            pot.transform.position = at;
            pot.AddComponent<BoxCollider>();
            Destructible breakable = pot.AddComponent<Destructible>();
            breakable.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData
            {
                m_item = ObjectDB.instance.GetItemPrefab("ArrowWood"), m_stackMin = 1, m_stackMax = 1, m_weight = 1f
            });
            return breakable;
        }

        [Fact]
        public void WhatTheRollingBallSmashesDropsNoLoot()
        {
            Player player = Play.Start("kvasir");
            FormBall(player);
            Destructible pot = Pot(new Vector3(0f, 0.5f, 5f));
            Input.SetKey(KeyCode.W, true);
            Input.SetKey(KeyCode.LeftShift, true);
            Play.Seconds(1f);
            Input.SetKey(KeyCode.W, false);
            Input.SetKey(KeyCode.LeftShift, false);
            Play.Frames(2);

            Assert.True(pot == null);
            Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.gameObject.activeInHierarchy);
        }
    }
}
