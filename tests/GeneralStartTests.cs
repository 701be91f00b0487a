/*
 * Checks the plug-in's start-up beyond config binding in four xUnit facts. The rebalance fact
 * writes a .cfg under a temporary BepInEx root, loads fresh copies of the listed assemblies in a
 * collectible load context, runs the chainloader by reflection and reads the file back. The
 * language fact compares each key of the embedded English and Russian JSON tables with Loc.T,
 * restoring English in a finally block. The last two start a scene through Play, then check the
 * embedded clips and goat mesh, and spawn players with or without an opt_version ZDO value to
 * drive the version check over game time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // The plug-in's start beyond the config binding: the Rebalance of old defaults, the two languages,
    // the embedded art and the version check.
    public class GeneralStartTests
    {
        // Plugin.Awake runs once per process, so the start with a saved .cfg runs in a load context of
        // its own: fresh copies of the plug-in and its stand-ins, the chainloader loading it as the host
        // does, with the BepInEx folder pointed at a new place.
        private sealed class FreshStart : AssemblyLoadContext
        {
            /// <summary>
            /// Simple names this context loads itself; for any other name Load returns null, so the
            /// default context resolves it and framework and xUnit types stay shared with the test.
            /// </summary>
            private static readonly string[] Own = { "LoreAccurateDemigods", "UnityEngine", "assembly_valheim", "BepInEx", "Jotunn", "NorseDemigods" };

            /// <summary>
            /// Passing true makes the context collectible, which is what allows the Unload call in
            /// the finally block.
            /// </summary>
            public FreshStart() : base(true)
            {
            }

            /// <summary>
            /// Each listed name is read as name plus .dll from the test output folder, so every
            /// such file must sit beside the test assembly; a missing one makes the load throw.
            /// </summary>
            protected override Assembly Load(AssemblyName name) => Own.Contains(name.Name)
                ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }

        [Fact]
        public void RebalanceMovesASavedOldDefaultAndKeepsAChosenValue()
        {
            // A GUID in N format gives each run its own root, so a folder left by an earlier run
            // cannot supply a stale .cfg.
            string root = Path.Combine(Path.GetTempPath(), "lad-rebalance-" + Guid.NewGuid().ToString("N"));
            string cfg = Path.Combine(root, "config", "LoreAccurateDemigods.cfg");
            // CreateDirectory builds every missing parent, so root and its config folder come into
            // being in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // GatorHealth holds its old default (300), GatorBiteDamage a value the player chose.
            File.WriteAllText(cfg, "[Kvasir]\nGatorHealth = 300\nGatorBiteDamage = 50\n");
            FreshStart context = new FreshStart();
            try
            {
                // The copy loaded through the context is the one whose Paths is set below, not the
                // copy the test process already holds.
                Assembly bepInEx = context.LoadFromAssemblyName(new AssemblyName("BepInEx"));
                // BepInExRootPath is static, hence the null target; it is set before the
                // chainloader runs so the plug-in resolves its config under root.
                bepInEx.GetType("BepInEx.Paths").GetProperty("BepInExRootPath").SetValue(null, root);
                // The Plugin type comes from the context's copy of the assembly; typeof(Plugin)
                // would name the default context's copy, whose Awake has its one run per process.
                Type plugin = context.LoadFromAssemblyName(new AssemblyName("LoreAccurateDemigods")).GetType("LoreAccurateDemigods.Plugin");
                bepInEx.GetType("BepInEx.Bootstrap.Chainloader").GetMethod("Load").Invoke(null, new object[] { plugin });

                string saved = File.ReadAllText(cfg);
                // 300 is the old default, so it is moved to 335; 50 was chosen and must stay as
                // written.
                Assert.Contains("GatorHealth = 335", saved);
                Assert.Contains("GatorBiteDamage = 50", saved);
            }
            finally
            {
                // Unload only begins collection of the context; the temporary root is then removed
                // recursively.
                context.Unload();
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Builds the resource name from the language, e.g. Russian gives
        /// LoreAccurateDemigods.Translations.Russian.json; an unknown name yields a null stream and
        /// deserialization then throws.
        /// </summary>
        private static Dictionary<string, string> Words(string language)
        {
            using Stream json = typeof(Plugin).Assembly.GetManifestResourceStream("LoreAccurateDemigods.Translations." + language + ".json");
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        }

        [Fact]
        public void EveryKeyGivesItsEnglishTextAndItsRussianTextWithTheSamePlaceholders()
        {
            Play.Start("thor");
            Dictionary<string, string> english = Words("English");
            Dictionary<string, string> russian = Words("Russian");
            // The bound keeps a table that loads nearly empty from letting both loops pass with
            // almost nothing checked.
            Assert.True(english.Count > 400);
            foreach (string key in english.Keys)
            {
                Assert.Equal(english[key], Loc.T(key));
            }
            Localization.instance.SetLanguage("Russian");
            try
            {
                foreach (string key in english.Keys)
                {
                    // Indexing russian by an English key throws when the key is absent, so every
                    // English key must exist in the Russian table; extra Russian keys are not
                    // checked.
                    Assert.Equal(russian[key], Loc.T(key));
                    // string.Format arguments and the keys patched in with Replace
                    Assert.Equal(Placeholders(english[key]), Placeholders(Loc.T(key)));
                }
            }
            finally
            {
                // Restoring English in finally keeps a failed assert from leaving later tests in
                // the same process on Russian.
                Localization.instance.SetLanguage("English");
            }
            // One key read after the restore shows the switch back has taken effect.
            Assert.Equal(english["lad_hud_active"], Loc.T("lad_hud_active"));
        }

        /// <summary>
        /// Gathers distinct brace tokens of capitals or digits, sorted and space-joined: "{1} and
        /// {0} and {1}" gives "{0} {1}"; lower-case tokens are not matched and so not compared.
        /// </summary>
        private static string Placeholders(string text) =>
            string.Join(" ", Regex.Matches(text, @"\{[A-Z0-9]+\}").Select(m => m.Value).Distinct().OrderBy(p => p));

        [Fact]
        public void EmbeddedPoseClipsAndGoatMeshLoad()
        {
            Play.Start("thor");
            foreach (ThorGauntlets.Blow blow in new[] { ThorGauntlets.Right, ThorGauntlets.Left })
            {
                AnimClip clip = AnimClip.Get(blow.Clip);
                Assert.NotNull(clip);
                // Each blow's To frame must fall inside its clip, so FrameCount has to exceed it,
                // and the clip needs at least one joint.
                Assert.True(clip.FrameCount > blow.To && clip.Joints.Length > 0);
            }
            // The goats are built into the chariot's piece when the items are registered.
            Transform goat = ZNetScene.instance.GetPrefab(Chariots.ThorName).GetComponentsInChildren<Transform>(true)
                .First(t => t.name == "goat_0");
            // The true argument reaches inactive children as well, so a disabled renderer is still
            // found.
            Mesh mesh = goat.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
            Assert.True(mesh.vertexCount >= 3);
            // Skinning needs one bone weight per vertex, so a mesh loaded without weights fails
            // here.
            Assert.Equal(mesh.vertexCount, mesh.boneWeights.Length);
            Assert.DoesNotContain(BepInEx.Logging.ManualLogSource.Logged, line => line.Contains("could not be loaded") || line.Contains("registration failed"));
        }

        [Fact]
        public void AnotherVersionGetsAMismatchMessageAndTheSameVersionNone()
        {
            Player me = Play.Start("thor");
            Spawn(2, "Freya", "1.8.0");
            Spawn(3, "Sif", Plugin.Version);
            Spawn(4, "Tyr", "");
            // Only messages after this count are checked, so earlier start-up messages cannot
            // satisfy the asserts.
            int before = me.m_messages.Count;
            // VersionCheck looks every 20 s of game time.
            Play.Seconds(21f);

            Assert.Contains(Loc.T("lad_version_mismatch", "Freya", "1.8.0", Plugin.Version), me.m_messages.Skip(before));
            // The local player publishes his own version under the same opt_version key the
            // spawned players carry.
            Assert.Equal(Plugin.Version, KvasirDisguise.nview(me).GetZDO().GetString("opt_version", ""));
            Assert.DoesNotContain(me.m_messages.Skip(before), m => m.Contains("Sif"));
            // Who has published nothing yet has 30 s to do it before he counts as an older version.
            Assert.DoesNotContain(me.m_messages.Skip(before), m => m.Contains("Tyr"));
            // 21 plus 40 puts the check 61 s after the spawns, past the 30 s grace for the player
            // who published nothing.
            Play.Seconds(40f);
            Assert.Contains("Tyr has version unknown (an old one) of this mod, you have " + Plugin.Version + ". Abilities may not match.",
                me.m_messages.Skip(before));
        }

        /// <summary>
        /// Places each player 3 m apart by id (id 2 at x 6) and writes opt_version only for a
        /// non-empty version, so an empty string means nothing published.
        /// </summary>
        private static void Spawn(long id, string name, string version)
        {
            Player player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(id * 3f, 0f, 5f), Quaternion.identity).GetComponent<Player>();
            player.SetPlayerID(id, name);
            if (version.Length > 0)
            {
                KvasirDisguise.nview(player).GetZDO().Set("opt_version", version);
            }
        }
    }
}
