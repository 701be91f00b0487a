using System.Diagnostics;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Kvasir's alligator: a summoned nyx possessed as a ghost turns into the alligator form (mesh, rig,
    // skin), with its own health and bite.
    public class KvasirWildGatorTests
    {
        // Summons the nyxes (ability A) and possesses the one ahead as a ghost.
        internal static Character PossessNyx()
        {
            Play.Tap(KeyCode.Z);
            Play.Tap(KeyCode.Mouse2);
            Play.Tap(KeyCode.Mouse0);
            return KvasirPossession.Host;
        }

        // Runs frames until the form has grown and built its model (its painting runs off the main
        // thread).
        internal static GatorForm Grown(Character nyx)
        {
            GatorForm form = nyx.GetComponent<GatorForm>();
            Stopwatch clock = Stopwatch.StartNew();
            while (!form.Ready && clock.Elapsed.TotalSeconds < 300)
            {
                Play.Frames(1);
            }
            Play.Frames(2);
            return form;
        }

        [Fact]
        public void APossessedNyxGrowsIntoTheAlligatorWithItsMeshRigSkinHealthAndBite()
        {
            Player player = KvasirWildGhostTests.ReadyGhost();
            Character nyx = PossessNyx();
            Assert.True(KvasirGator.IsNeck(nyx));
            Assert.True(KvasirGator.Active);
            Assert.Equal(-1f, KvasirPossession.TimeLeft);
            float health = Plugin.GatorHealth.Value
                + Plugin.GatorHealthPerLevel.Value * Plugin.DemigodLevel(player);
            Assert.Equal(health, nyx.GetMaxHealth());

            GatorForm form = Grown(nyx);
            Assert.True(form.Ready);
            SkinnedMeshRenderer skin = form.transform.Find("gator_model").GetComponent<SkinnedMeshRenderer>();
            Assert.True(skin.sharedMesh.vertexCount > 1000);
            Assert.Equal(GatorMesh.BoneCount, skin.bones.Length);
            Assert.Equal(GatorSkin.Size, skin.sharedMaterial.GetTexture("_EmissionMap").width);
            Assert.Contains(skin.bones, bone => bone.localRotation != Quaternion.identity);

            Character deer = Play.Spawn("Deer", form.JawPoint + Vector3.down * 0.4f);
            Play.Tap(KeyCode.Mouse0);
            Play.Seconds(0.5f);
            Assert.True(deer.GetHealth() < deer.GetMaxHealth());
        }

        [Fact]
        public void TheLungeSeizesAFoeUntilGatorGrabCooldownAndALeftNyxRestsBeforeItCanBeInhabitedAgain()
        {
            Player player = KvasirWildGhostTests.ReadyGhost();
            Character nyx = PossessNyx();
            GatorForm form = Grown(nyx);
            // The lunge carries the jaws some five metres on.
            Vector3 ahead = form.JawPoint + nyx.transform.forward * 5f;
            Character dwarf = Play.Spawn("Greydwarf", ahead + Vector3.down * 0.5f);
            float health = dwarf.GetHealth();

            Play.Tap(KeyCode.Mouse1);
            Play.Seconds(0.6f);
            Assert.True(dwarf.GetHealth() < health);
            Assert.False(dwarf.GetBaseAI().enabled);
            // Past the drag and the cooldown of a missed lunge.
            Play.Seconds(4f);
            Play.Tap(KeyCode.Mouse1);
            Assert.Contains(player.m_messages, m => m.StartsWith("Lunge: ready in"));

            Play.Tap(KeyCode.Mouse2);
            Assert.False(KvasirGator.Active);
            Assert.Contains("The nyx must rest before it can be inhabited again.", player.m_messages);
            Play.Seconds(KvasirAbilities.PhaseCooldownLeft + 1f);
            player.SetLookDir(nyx.GetCenterPoint() - player.GetCenterPoint());
            Play.Tap(KeyCode.Mouse2);
            Play.Tap(KeyCode.Mouse0);
            Assert.False(KvasirPossession.Active);
            Assert.Contains(player.m_messages, m => m.StartsWith("The nyx is still resting"));
        }
    }
}
