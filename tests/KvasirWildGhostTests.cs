/*
 * These tests start a god through the Play helper, press keys and let time pass, then check the
 * static state on KvasirAbilities and KvasirPossession against the live Plugin settings, so they
 * follow whatever durations are configured. ReadyGhost is the shared setup, and every later step
 * depends on the phase starting from ready. One test changes the shared PossessMaxHealth setting
 * and puts the old value back in a finally block, so later tests do not run with the changed
 * limit.
 */
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Kvasir's ghost phase (middle mouse with a bow) and the possession it opens (attack as a ghost).
    public class KvasirWildGhostTests
    {
        // A Kvasir with a bow whose phase is ready (and a second past the last throttled message).
        internal static Player ReadyGhost()
        {
            Player player = Play.Start("kvasir");
            Play.Give(player, "Bow");
            // Mathf.Max waits at least a full second even when nothing is cooling down. With a
            // cooldown of 0 it waits 1 s, and with 7.3 s left it waits 7.3 s.
            Play.Seconds(Mathf.Max(1f, KvasirAbilities.PhaseCooldownLeft));
            return player;
        }

        private static void Hit(Character target, float blunt)
        {
            target.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = blunt } });
            // The single frame lets the damage be applied before the caller reads health.
            Play.Frames(1);
        }

        [Fact]
        public void MiddleMouseWithABowTurnsKvasirIntoAGhostWhoTakesNoDamageUntilThePhaseEnds()
        {
            Player player = ReadyGhost();

            Play.Tap(KeyCode.Mouse2);
            Assert.True(KvasirAbilities.GhostActive);
            float health = player.GetHealth();
            Hit(player, 30f);
            // Health that has not changed shows the hit was absorbed while Kvasir is a ghost.
            Assert.Equal(health, player.GetHealth());

            Play.Seconds(Plugin.PhaseDuration.Value);
            Assert.False(KvasirAbilities.GhostActive);
            float cooldown = Plugin.PhaseCooldown.Value;
            // The one-second window allows for the frames that passed between the phase ending and
            // this read.
            Assert.InRange(KvasirAbilities.PhaseCooldownLeft, cooldown - 1f, cooldown);
            Hit(player, 30f);
            Assert.True(player.GetHealth() < health);
            // The tap comes during the cooldown, so it must leave Kvasir in body form and post the
            // throttled ready-in message instead.
            Play.Tap(KeyCode.Mouse2);
            Assert.False(KvasirAbilities.GhostActive);
            Assert.Contains(player.m_messages, m => m.StartsWith("Ghost form: ready in"));
        }

        [Theory]
        [InlineData("thor", "Bow")]
        [InlineData("kvasir", "KnifeFlint")]
        public void OnlyKvasirWithABowBecomesAGhost(string god, string item)
        {
            Player player = Play.Start(god);
            Play.Give(player, item);
            // Waiting out any cooldown means a refusal can only come from the god or the item.
            Play.Seconds(KvasirAbilities.PhaseCooldownLeft);
            Play.Tap(KeyCode.Mouse2);
            Assert.False(KvasirAbilities.GhostActive);
        }

        [Fact]
        public void AttackAsAGhostPossessesTheAimedCreatureForThePossessCreatureTime()
        {
            Player player = ReadyGhost();
            Character dwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 3f));

            Play.Tap(KeyCode.Mouse2);
            Play.Tap(KeyCode.Mouse0);
            Assert.True(KvasirPossession.Active);
            Assert.Same(dwarf, KvasirPossession.Host);
            // Possession moves the host to the Players faction, and the last check expects
            // ForestMonsters back once it ends.
            Assert.Equal(Character.Faction.Players, dwarf.m_faction);
            float time = Plugin.PossessCreatureTime.Value;
            // The 0.5 s window covers the time that passed during the attack tap.
            Assert.InRange(KvasirPossession.TimeLeft, time - 0.5f, time);

            // Forward walks the creature, and Kvasir's body rides inside it.
            Play.Hold(KeyCode.W, 1f);
            Assert.True(dwarf.transform.position.z > 3.5f);
            // A distance under 0.1 means the body is kept on the host's position, not just near
            // it.
            Assert.True(Vector3.Distance(dwarf.transform.position, player.transform.position) < 0.1f);

            Play.Seconds(Plugin.PossessCreatureTime.Value);
            Assert.False(KvasirPossession.Active);
            Assert.False(KvasirAbilities.GhostActive);
            Assert.Equal(Character.Faction.ForestMonsters, dwarf.m_faction);
        }

        [Theory]
        [InlineData("Troll", 400f)]
        [InlineData("Eikthyr", 1000f)]
        public void CreaturesOverPossessMaxHealthAndBossesCannotBePossessed(string creature, float maxHealth)
        {
            // The shared setting is saved here because the finally block must restore it even when
            // an assertion fails.
            float was = Plugin.PossessMaxHealth.Value;
            try
            {
                Plugin.PossessMaxHealth.Value = maxHealth;
                Player player = ReadyGhost();
                Play.Spawn(creature, new Vector3(0f, 0f, 3f));
                Play.Tap(KeyCode.Mouse2);
                Play.Tap(KeyCode.Mouse0);
                Assert.False(KvasirPossession.Active);
                // A refused possession keeps the ghost phase running, so Kvasir can still try
                // another target.
                Assert.True(KvasirAbilities.GhostActive);
                Assert.Contains("This creature is too strong to possess.", player.m_messages);
            }
            finally
            {
                Plugin.PossessMaxHealth.Value = was;
            }
        }

        [Fact]
        public void AnAllyIsPossessedForThePossessPlayerTimeAndLeavingCostsThePossessExitDamage()
        {
            Player player = ReadyGhost();
            Character ally = Play.Spawn("Player", new Vector3(0f, 0f, 3f));

            Play.Tap(KeyCode.Mouse2);
            Play.Tap(KeyCode.Mouse0);
            Assert.Same(ally, KvasirPossession.Host);
            // The total is compared exactly, which shows a player host uses its own time and not
            // the creature time.
            Assert.Equal(Plugin.PossessPlayerTime.Value, KvasirPossession.TimeTotal);
            float health = player.GetHealth();

            Play.Seconds(Plugin.PossessPlayerTime.Value);
            Assert.False(KvasirPossession.Active);
            float left = health - Plugin.PossessExitDamage.Value;
            // With 100 health and an exit damage of 20, the expected health is 80, within ±0.5.
            Assert.InRange(player.GetHealth(), left - 0.5f, left + 0.5f);
        }
    }
}
