using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // What the player is shown of his god: the OnGUI cooldown HUD, the ability overlay's slots and the
    // codex page in the compendium.
    public class GeneralHudTests
    {
        [Fact]
        public void WithTheAbilityBarOffTheCooldownHudDrawsTheRunningCooldown()
        {
            Play.Start("njord");
            // The HUD follows the god checked four times a second.
            Play.Frames(15);
            // Njord's tentacle slam: block, then attack.
            Input.SetMouseButton(1, true);
            Play.Frames(3);
            Play.Tap(KeyCode.Mouse0);
            Input.SetMouseButton(1, false);
            Play.Frames(1);
            Assert.True(NjordTentacles.CooldownLeft > 1f);
            // The ability bar replaces the cooldown HUD while it is on.
            string running = Mathf.CeilToInt(NjordTentacles.CooldownLeft).ToString();
            Assert.DoesNotContain(GUI.Drawn, d => d.Kind == "Label" && d.Text == running);

            Plugin.AbilityHudEnabled.Value = false;
            try
            {
                Play.Frames(2);
                string countdown = Mathf.CeilToInt(NjordTentacles.CooldownLeft).ToString();
                Assert.Contains(GUI.Drawn, d => d.Kind == "Label" && d.Text == countdown);
                // the greyed icon under its wipe
                Assert.Contains(GUI.Drawn, d => d.Kind == "DrawTexture" && d.Color.Equals(new Color(0.45f, 0.45f, 0.45f, 0.9f)));
            }
            finally
            {
                Plugin.AbilityHudEnabled.Value = true;
            }
        }

        private static Transform Root() => Object.FindObjectsByType<AbilityHud>(FindObjectsSortMode.None).Single().transform.Find("root");

        // The overlay's medallion name and the icons of its shown slots.
        private static (string, HashSet<Sprite>) Shown()
        {
            Transform root = Root();
            HashSet<Sprite> icons = new HashSet<Sprite>();
            foreach (Transform slot in root)
            {
                if (slot.name.StartsWith("slot") && slot.gameObject.activeSelf)
                {
                    icons.Add(slot.Find("icon").GetComponent<Image>().sprite);
                }
            }
            return (root.Find("name").GetComponent<TMPro.TextMeshProUGUI>().text, icons);
        }

        [Theory]
        [InlineData("njord", null, "njord", "Guard Swing Bubble")]
        [InlineData("thor", "MaceSilver", "thor", "Throw Flight SkyBeam")]
        [InlineData("brokkr", null, "brokkr", "Throw")]
        [InlineData("kvasir", "Bow", "kvasir_bow", "Volley SkyArrow Disguise")]
        public void AbilityOverlayShowsTheGodsSlots(string god, string weapon, string form, string glyphs)
        {
            Player player = Play.Start(god);
            if (weapon != null)
            {
                Play.Give(player, weapon);
            }
            // The overlay reads his hands ten times a second, and shows once its style's picture
            // sheet, drawn off the main thread, is ready.
            Play.Seconds(0.2f);
            for (int frame = 0; frame < 3000 && Shown().Item1 != Loc.T("lad_hud_f_" + form); frame++)
            {
                Thread.Sleep(5);
                Play.Frames(1);
            }
            (string name, HashSet<Sprite> icons) = Shown();
            Assert.Equal(Loc.T("lad_hud_f_" + form), name);
            foreach (string glyph in glyphs.Split(' '))
            {
                // in the theme's style, or tinted
                HudPaint.G g = System.Enum.Parse<HudPaint.G>(glyph);
                Assert.True(new[] { -1, 0, 1, 2, 3 }.Any(style => icons.Contains(HudSprites.Glyph(g, style))), glyph + " not shown");
            }

            // The bar settles first: the overlay stays from an earlier world, maybe lifted over its hints.
            Play.Seconds(1f);
            // The mouse over a shown slot, where it sits in the screen's bottom-right corner, opens
            // its tooltip.
            Transform root = Root();
            Transform slot = root.Cast<Transform>().First(t => t.name.StartsWith("slot") && t.gameObject.activeSelf);
            Vector3[] corners = new Vector3[4];
            ((RectTransform)slot.Find("back")).GetWorldCorners(corners);
            Vector3 middle = (corners[0] + corners[2]) * 0.5f;
            Assert.InRange(middle.x, Screen.width * 0.6f, Screen.width);
            Assert.InRange(middle.y, 0f, Screen.height * 0.4f);
            Input.mousePosition = middle;
            Play.Frames(2);
            Assert.True(root.Find("tip").gameObject.activeSelf);

            // With the combat key hints shown the bar lifts above them.
            Vector3[] hints = new Vector3[4];
            ((RectTransform)KeyHints.instance.m_combatHints.transform).GetWorldCorners(hints);
            Assert.True(((RectTransform)root).anchoredPosition.y < hints[1].y);
            KeyHints.instance.m_combatHints.SetActive(true);
            Play.Seconds(1f);
            Assert.True(((RectTransform)root).anchoredPosition.y > hints[1].y);
        }

        [Fact]
        public void CodexPageTellsOfTheGodAndOfAnItemOnceHeHasHadIt()
        {
            Player player = Play.Start("thor");
            TextsDialog.instance.Setup(player);
            string page = TextsDialog.instance.m_texts[0].m_text;
            Assert.Contains(Loc.T("lad_god_thor_note"), page);
            Assert.Contains(Loc.T("lad_ability_LightningStrike"), page);
            Assert.Contains("Hammer throw (T, tap)", page);
            string mjolnir = Loc.T("lad_god_thor_item_mjolnir_whole").Split('{')[0];
            Assert.DoesNotContain(mjolnir, page);

            // Picked up, then gone again: the page still tells of it.
            ItemDrop.ItemData hammer = Play.Give(player, GodItems.WholeMjolnir, false);
            player.GetInventory().RemoveItem(hammer);
            TextsDialog.instance.Setup(player);
            Assert.Contains(mjolnir, TextsDialog.instance.m_texts[0].m_text);
            Assert.DoesNotContain(Loc.T("lad_god_thor_item_gauntlets"), TextsDialog.instance.m_texts[0].m_text);
        }
    }
}
