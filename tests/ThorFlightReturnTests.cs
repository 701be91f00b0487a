/*
 * Throws a silver mace with the configured key and follows it back through the Max Axe mod's
 * returningWeapon. Along the way it checks the marks Thor sets on enemies while the mace flies,
 * the hit each marked enemy takes on the return, a parry that knocks the mace down, and the bear
 * hug that a block becomes meanwhile. The parry is exercised from both sides: as a HitData blow
 * from a spawned player whose ZDO says his hammer is out, and as the LAD_HammerParried routed RPC
 * sent to Thor's owner. Results are read from messages, health, ZDO values and the static flags
 * ThorReturn.Away and ThorHug.Held.
 */
using System.Collections.Generic;
using neobotics.ValheimMods;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // The thrown hammer on its way back: marks it strikes, the parry that knocks it down, and the
    // bear hug Thor's block turns into while it is away.
    public class ThorFlightReturnTests
    {
        [Theory]
        [InlineData("thor")]
        [InlineData("brokkr")]
        public void ThrowKeyOnAnEnemyWhileTheHammerIsAwayMarksItForTheReturn(string god)
        {
            // Run as both thor and brokkr, and marking works for each.
            Player thor = Play.Start(god);
            ItemDrop.ItemData mace = Play.Give(thor, "MaceSilver");
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(6f, 0f, 0f));
            // The throw key is read from config, so the test follows any rebinding.
            KeyCode key = Plugin.GetThrowKey().MainKey;
            // The god check that lets Max Axe bring the hammer back runs four times a second.
            Play.Seconds(0.3f);

            Play.Tap(key);
            Play.Seconds(0.4f);
            Assert.True(ThorReturn.Away);
            List<HudSlot> slots = new List<HudSlot>();
            // While the hammer is away, the ability HUD offers a mark slot.
            AbilityForms.Build(thor, Plugin.GodName(thor), new HudForm(), slots);
            Assert.Contains(slots, slot => slot.Id == "mark");
            // Turned to face the greydwarf 6 m along +x before the key marks it.
            thor.SetLookDir(Vector3.right);
            Play.Frames(1);
            Play.Tap(key);
            // The message counts one mark out of ReturnMaxTargets.
            Assert.Contains(Loc.T("lad_mark_done", 1, Plugin.ReturnMaxTargets.Value), thor.m_messages);
            Assert.NotNull(greydwarf.GetComponent<ReturnMark>());
            Play.Seconds(0.3f);
            // A second press at the same target is refused as already marked.
            Play.Tap(key);
            Assert.Contains(Loc.T("lad_mark_already"), thor.m_messages);

            Play.Seconds(4f);
            HitData.DamageTypes struck = mace.GetDamage();
            struck.Modify(Plugin.ReturnDamageFactor.Value * Plugin.Balance);
            // The loss equals the mace's own damage scaled by ReturnDamageFactor × Balance, one
            // return hit, after which the mark is removed.
            Assert.Equal(struck.GetTotalDamage(), greydwarf.GetMaxHealth() - greydwarf.GetHealth(), 1);
            Assert.Null(greydwarf.GetComponent<ReturnMark>());
            Assert.Equal("MaceSilver", thor.RightItem?.m_dropPrefab.name);
            Assert.False(ThorReturn.Away);
        }

        [Fact]
        public void PerfectBlockAgainstAPlayerWhoseHammerIsOutParriesTheBlow()
        {
            Player blocker = Play.Start("brokkr");
            Play.Give(blocker, "ShieldBlackmetal");
            // Thor plays on another peer; his ZDO says his hammer is out.
            Player thor = (Player)Play.Spawn("Player", new Vector3(0f, 0f, 5f));
            // The ZDO flag opt_hammer_out and an owner set to peer 2 make him the remote Thor
            // whose hammer is out.
            thor.GetComponent<ZNetView>().GetZDO().Set("opt_hammer_out", true);
            thor.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
            Input.SetMouseButton(1, true);
            // Block is held three frames before the hit, so the hit lands early in the block, as a
            // perfect block.
            Play.Frames(3);

            // A 30 blunt blow from Thor, aimed at the blocker's centre point.
            HitData hit = new HitData { m_dir = Vector3.back, m_point = blocker.GetCenterPoint() };
            hit.m_damage.m_blunt = 30f;
            hit.SetAttacker(thor);
            blocker.Damage(hit);
            Input.SetMouseButton(1, false);

            Assert.Contains(Loc.T("lad_parry_hammer"), blocker.m_messages);
            // The parry leaves him at full health.
            Assert.Equal(blocker.GetMaxHealth(), blocker.GetHealth());
        }

        [Fact]
        public void ParryFromTheBlockerKnocksTheReturningHammerDownAndStunsThor()
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, "MaceSilver");
            Play.Seconds(0.3f);
            Play.Tap(Plugin.GetThrowKey().MainKey);
            // Polls up to 300 frames for the Max Axe mod's flying hammer to appear.
            for (int i = 0; i < 300 && MaxAxe.returningWeapon == null; i++)
            {
                Play.Frames(1);
            }
            GameObject mace = MaxAxe.returningWeapon;
            Assert.NotNull(mace);

            // The blocker's peer tells Thor's peer where the hammer was struck.
            ZRoutedRpc.instance.InvokeRoutedRPC(thor.GetOwner(), "LAD_HammerParried", mace.transform.position);
            Play.Frames(2);
            // The RPC staggers Thor on his own peer.
            Assert.True(thor.IsStaggering());
            Assert.Contains(Loc.T("lad_parry_dropped"), thor.m_messages);
            Play.Seconds(3f);

            // The mace still exists as an item drop with auto pickup off, and it has left his
            // hand.
            Assert.True(mace != null && !mace.GetComponent<ItemDrop>().m_autoPickup);
            Assert.Null(thor.RightItem);
            Assert.False(ThorReturn.Away);
            // It lies on the ground, where he goes to take it back.
            Assert.True(WorldBossGiftTests.PickUp(thor, mace.GetComponent<ItemDrop>()));
        }

        [Fact]
        public void BlockWhileTheHammerIsAwayHugsAnEnemyCarriesItUpAndUppercutsIt()
        {
            Player thor = Play.Start("thor");
            ItemDrop.ItemData mace = Play.Give(thor, "MaceSilver");
            // Placed 3.5 m along +x, within the hug's lunge once he faces +x.
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(3.5f, 0f, 0f));
            // The dash's cooldown may still run from an earlier test.
            Play.Seconds(2f);
            Play.Tap(Plugin.GetThrowKey().MainKey);
            Play.Seconds(0.4f);
            thor.SetLookDir(Vector3.right);

            // Block tapped while the hammer is away starts the hug.
            Play.Tap(KeyCode.Mouse1);
            Play.Seconds(ThorHug.WindupTime + ThorHug.LungeTime);
            Assert.Same(greydwarf, ThorHug.Held);
            // The held enemy's AI is switched off.
            Assert.False(greydwarf.GetBaseAI().enabled);
            // Thor waits, holding it, until the hammer is back in hand.
            for (int i = 0; i < 300 && ThorReturn.Away; i++)
            {
                Play.Frames(1);
            }
            // The swing plus the configured flight time carry him more than 5 m up.
            Play.Seconds(ThorHug.SwingTime + Plugin.HugFlightTime.Value);
            Assert.True(thor.transform.position.y > 5f);
            // Health is read just before the uppercut, so only its damage is measured.
            float hp = greydwarf.GetHealth();
            Play.Seconds(ThorHug.TossTime + ThorHug.StrikeDelay + 0.1f);

            HitData.DamageTypes blow = mace.GetDamage();
            blow.Modify(Plugin.HugUppercutFactor.Value * Plugin.Balance);
            // The uppercut deals the mace's damage scaled by HugUppercutFactor × Balance.
            Assert.Equal(blow.GetTotalDamage(), hp - greydwarf.GetHealth(), 1);
            Assert.False(ThorHug.Busy);
            Play.Seconds(1f);
            // The toss leaves the greydwarf more than 10 m above him.
            Assert.True(greydwarf.transform.position.y > thor.transform.position.y + 10f);
            Play.Seconds(3f);
            // He lands without losing health.
            Assert.Equal(thor.GetMaxHealth(), thor.GetHealth());
        }

        /// <summary>
        /// Each case names its refusal message: Eikthyr as a boss, a troll as too strong, and a
        /// greydwarf at double scale as too big. In every case nothing is held.
        /// </summary>
        [Theory]
        [InlineData("Eikthyr", 1f, "lad_hug_boss")]
        [InlineData("Troll", 1f, "lad_hug_strong")]
        [InlineData("Greydwarf", 2f, "lad_hug_big")]
        public void TheHugLiftsNoBossNorAnEnemyTooStrongOrTooBigForThorsLevel(string prefab, float scale, string refusal)
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, "MaceSilver");
            Character enemy = Play.Spawn(prefab, new Vector3(3.5f, 0f, 0f));
            enemy.transform.localScale = Vector3.one * scale;
            // The dash's cooldown may still run from an earlier test.
            Play.Seconds(2f);
            Play.Tap(Plugin.GetThrowKey().MainKey);
            Play.Seconds(0.4f);
            thor.SetLookDir(Vector3.right);

            Play.Tap(KeyCode.Mouse1);
            Play.Seconds(ThorHug.WindupTime + ThorHug.LungeTime);

            Assert.Contains(Loc.T(refusal), thor.m_messages);
            Assert.Null(ThorHug.Held);
        }
    }
}
