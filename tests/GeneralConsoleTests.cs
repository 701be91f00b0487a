/*
 * Runs the plug-in's console commands through Jotunn's CommandManager on a player from Play.Start,
 * advances the game with Play.Frames, and then checks what the commands left on the player and in
 * the world.
 */
using System.Linq;
using Jotunn.Managers;
using NorseDemigods;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // The plug-in's console commands: thorpose (a frozen stage of the bear hug) and spawnnyx.
    public class GeneralConsoleTests
    {
        [Fact]
        public void ThorposeHoldLeansTheBodyUntilOff()
        {
            Player player = Play.Start("thor");
            Transform visual = player.GetVisual().transform;
            // The rest rotation is read before any command runs, so each angle below is measured
            // from the body's normal pose.
            Quaternion rest = visual.localRotation;

            Assert.True(CommandManager.Instance.RunLine("thorpose hold"));
            Play.Frames(20);
            // The hold leans him 16 degrees back.
            Assert.Equal(16f, Quaternion.Angle(rest, visual.localRotation), 1);
            // The second check, after 100 more frames, shows that the lean is held and does not
            // pass.
            Play.Frames(100);
            Assert.Equal(16f, Quaternion.Angle(rest, visual.localRotation), 1);

            CommandManager.Instance.RunLine("thorpose off");
            Play.Frames(20);
            Assert.Equal(0f, Quaternion.Angle(rest, visual.localRotation), 1);
            // "off" also turns off the ThorHugPose component, not only the lean.
            Assert.False(player.GetComponent<ThorHugPose>().enabled);
        }

        [Fact]
        public void SpawnnyxMakesAFriendlyNyxThatWorksForThePlayer()
        {
            Player player = Play.Start("kvasir");
            Assert.True(CommandManager.Instance.RunLine("spawnnyx"));
            // One frame lets the spawned creature appear before it is looked up.
            Play.Frames(1);

            // Single fails when there is no Neck_Friendly character or when there is more than
            // one.
            Character nyx = Character.GetAllCharacters().Single(c => c.name.StartsWith("Neck_Friendly"));
            Assert.Same(player, ((WorkerAI)nyx.GetBaseAI()).Master);
            Assert.Equal(100f, nyx.GetMaxHealth());
            // Its ZDO is not marked persistent.
            Assert.False(nyx.GetComponent<ZNetView>().GetZDO().Persistent);
            Assert.InRange(Vector3.Distance(player.transform.position, nyx.transform.position), 2f, 4f);
            Assert.Contains(Loc.T("lad_nyx_summoned"), player.m_messages);
        }
    }
}
