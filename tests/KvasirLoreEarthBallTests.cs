using System.Reflection;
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
                Input.SetKey(KeyCode.H, true);
                Play.Seconds(1f);
                Assert.False(KvasirEarthBall.Busy);
                Input.SetKey(KeyCode.H, false);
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

            // Rolling at speed; there is no physics engine here, so the ball's collision with the pot
            // is sent as the engine would send it.
            Collision crash = new Collision(pot.GetComponent<Collider>(), new ContactPoint(pot.transform.position, Vector3.back));
            typeof(EarthBallBody).GetMethod("OnCollisionEnter", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(KvasirEarthBall.Ball.GetComponent<EarthBallBody>(), new object[] { crash });
            Input.SetKey(KeyCode.W, false);
            Input.SetKey(KeyCode.LeftShift, false);
            Play.Frames(2);

            Assert.True(pot == null);
            Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.gameObject.activeInHierarchy);
        }
    }
}
