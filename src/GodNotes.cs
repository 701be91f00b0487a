/*
 * Builds a codex page for the local player's chosen god and records which tracked mod items that
 * character has held. Whenever the local player's inventory changes, Learn writes a marker into
 * the player's custom data for each tracked prefab it finds. Text later checks those markers, so
 * an item's lore line appears only after the item has been carried at least once. When the texts
 * dialog adds its active-effects entries, the page from Text is prepended to the first entry. The
 * lookup tables map god, ability and item names to localization keys that Loc.T resolves.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

// "Codex": a lightweight journal page listing the chosen god's lore, abilities (live + their inputs, pulled from the API),
// and the mod-added artifacts lore + inputs. Tracked items show only once picked up (learned per-character).
internal static class GodNotes
{
    /// <summary>
    /// Each field is a localization key. Added is set only for Thor, Njord and Kvasir, and only
    /// those gods get the mod section and the item lore lines.
    /// </summary>
    private class Lore { public string Title, Note, Added; }
    /// <summary>
    /// Item is a prefab name that is compared against the known markers. Text is the localization
    /// key for that item's lore line.
    /// </summary>
    private class ItemLore { public string Item, Text; }

    /// <summary>
    /// Joined with a prefab name, this forms the custom-data key, e.g. "lad_known_NjordCane".
    /// </summary>
    internal const string KnownPrefix = "lad_known_";

    /// <summary>
    /// Accessor for the dialog's private m_texts list, which the AddActiveEffects postfix reads and
    /// edits.
    /// </summary>
    private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> texts = AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");

    // Abilities that have a description entry
    private static readonly HashSet<string> Abilities = new()
    {
        "AcidBolt", "ArcaneBolt", "Blast", "Blink", "BloodSlash", "Bomb", "BurningGround", "Charm", "Cleave", "Combustion",
        "Crush", "DarkAura", "Dash", "DecayAura", "DrainBlood", "ElementalGolem", "ElementalShield", "EnergyWisp", "Enraged",
        "Fireball", "FrostNova", "HealOverTime", "HolyConjuration", "HolyHeal", "HolyStrike", "HolySun", "Iceshards", "InfusedArrow",
        "LightningAura", "LightningBolt", "LightningStorm", "LightningStrike", "LightningTorpedo", "Meteor", "Minions", "NanoCube",
        "NatureWisp", "Neck", "PoisonCloud", "PoisonJavelin", "Restoration", "Sacrifice", "SenseCreatures", "SharpMist", "Slash",
        "Soar", "Stagger", "StoneShield", "Surtling", "Telekinesis", "Teleport", "Tornado", "Vortex", "Warp", "WaterSphere",
        "Whirlwind", "WindShield", "Wolf"
    };

    /// <summary>
    /// Keyed by the name Plugin.GodName returns. A god missing from this table gets no page at all.
    /// </summary>
    private static readonly Dictionary<string, Lore> Gods = new()
    {
        ["Thor"] = new Lore { Title = "lad_god_thor", Note = "lad_god_thor_note", Added = "lad_god_thor_added" },
        ["Njord"] = new Lore { Title = "lad_god_njord", Note = "lad_god_njord_note", Added = "lad_god_njord_added" },
        ["Kvasir"] = new Lore { Title = "lad_god_kvasir", Note = "lad_god_kvasir_note", Added = "lad_god_kvasir_added" },
        ["Brokkr"] = new Lore { Title = "lad_god_brokkr", Note = "lad_god_brokkr_note", Added = "lad_god_brokkr_added" },
        ["Eir"] = new Lore { Title = "lad_god_eir", Note = "lad_god_eir_note" },
        ["Fenrir"] = new Lore { Title = "lad_god_fenrir", Note = "lad_god_fenrir_note" },
        ["Freyja"] = new Lore { Title = "lad_god_freyja", Note = "lad_god_freyja_note" },
        ["Hel"] = new Lore { Title = "lad_god_hel", Note = "lad_god_hel_note" },
        ["Hraesvelgr"] = new Lore { Title = "lad_god_hraesvelgr", Note = "lad_god_hraesvelgr_note" },
        ["Surtr"] = new Lore { Title = "lad_god_surtr", Note = "lad_god_surtr_note" },
        ["Ullr"] = new Lore { Title = "lad_god_ullr", Note = "lad_god_ullr_note" },
        ["Saiyan"] = new Lore { Title = "lad_god_saiyan", Note = "lad_god_saiyan_note" },
    };

    /// <summary>
    /// The order of each array is the order its lines appear on the page. Entries are only read for
    /// gods whose Lore has Added set.
    /// </summary>
    private static readonly Dictionary<string, ItemLore[]> Items = new()
    {
        ["Thor"] = new[]
        {
            new ItemLore { Item = "ThorShatteredMjolnir", Text = "lad_god_thor_item_mjolnir" },
            new ItemLore { Item = "ThorMjolnir", Text = "lad_god_thor_item_mjolnir_whole" },
            new ItemLore { Item = "ThorJarngreipr", Text = "lad_god_thor_item_gauntlets" },
            new ItemLore { Item = "LAD_ThroneAsgard", Text = "lad_god_thor_item_throne" },
            new ItemLore { Item = "LAD_ChariotThor", Text = "lad_god_thor_item_chariot" }
        },
        ["Njord"] = new[]
        {
            new ItemLore { Item = "NjordCane", Text = "lad_god_njord_item_cane" },
            new ItemLore { Item = "NjordWorldEaterPatch", Text = "lad_god_njord_item_patch" },
            new ItemLore { Item = "LAD_ThroneSea", Text = "lad_god_njord_item_throne" },
            new ItemLore { Item = "LAD_NjordRay", Text = "lad_god_njord_item_ray" }
        },
        ["Kvasir"] = new[]
        {
            new ItemLore { Item = "KvasirPoetryBook", Text = "lad_god_kvasir_item_book" },
            new ItemLore { Item = "KvasirHoneyBark", Text = "lad_god_kvasir_item_bark" },
            new ItemLore { Item = "LAD_ThroneForest", Text = "lad_god_kvasir_item_throne" },
            new ItemLore { Item = "LAD_KvasirHive", Text = "lad_god_kvasir_item_hive" }
        }
    };

    // Items worth recording for the codex
    private static readonly HashSet<string> Tracked = new()
    {
        "ThorShatteredMjolnir", "ThorMjolnir", "ThorJarngreipr", "NjordCane", "NjordWorldEaterPatch", "KvasirPoetryBook", "KvasirHoneyBark"
    };

    /// <summary>
    /// Marks every tracked prefab currently in the inventory, so it can run repeatedly without
    /// harm.
    /// </summary>
    private static void Learn(Player player)
    {
        // Without custom data there is nowhere to store markers, so nothing is learned.
        if (player == null || player.m_customData == null) { return; }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            // An item with no drop prefab yields null and is skipped.
            string prefab = item?.m_dropPrefab ? item.m_dropPrefab.name : null;
            // A marker that already exists is left as it is, so each prefab is written once.
            if (prefab != null && Tracked.Contains(prefab) && !player.m_customData.ContainsKey(KnownPrefix + prefab))
            {
                player.m_customData[KnownPrefix + prefab] = "1";
            }
        }
    }

    /// <summary>
    /// Only the presence of the key matters; the stored "1" is never read.
    /// </summary>
    private static bool Known(Player player, string item)
    {
        return player.m_customData != null && player.m_customData.ContainsKey(KnownPrefix + item);
    }

    /// <summary>
    /// Returns null when the player has no god or the god is not in Gods, and the dialog postfix
    /// then leaves the page untouched.
    /// </summary>
    private static string Text(Player player)
    {
        string god = Plugin.GodName(player);
        if (god == null || !Gods.TryGetValue(god, out Lore lore)) { return null; }

        StringBuilder sb = new();
        sb.Append("<color=#7fd4ff><b>").Append(Loc.T(lore.Title)).Append("</b></color>\n");
        sb.Append("<color=#c8c8c8><i>").Append(Loc.T(lore.Note)).Append("</i></color>\n\n");

        // The abilities section is added only when the API returns a demigod for this player.
        if (Helper.TryGetDemigod(player, out Demigod demigod))
        {
            sb.Append("<color=orange>" + Loc.T("lad_page_abilities") + "</color>\n");
            foreach (DemigodAbility ability in demigod.Abilities.Values)
            {
                sb.Append("♦ ").Append(ability.DisplayName).Append(" [").Append(ability.GetInputTooltip()).Append("]");
                string typeName = ability.GetType().Name;
                // Substring(7) drops the "Ability" prefix: a type named "AbilityFireball" gives
                // "Fireball" and the key "lad_ability_Fireball". A name without that prefix is
                // used unchanged.
                string key = typeName.StartsWith("Ability") ? typeName.Substring(7) : typeName;
                // An ability outside the set still gets its name and input, but no description.
                if (Abilities.Contains(key))
                {
                    sb.Append(": ").Append(Loc.T("lad_ability_" + key));
                }

                sb.Append("\n");
            }
        }

        if (lore.Added != null)
        {
            // current (rebindable) keys for the mod's inputs
            string throwKey = Plugin.GetThrowKey().MainKey.ToString();
            // Falls back to "B" when the sky-beam config entry is null.
            string beamKey = ThorStorm.SkyBeamKey != null ? ThorStorm.SkyBeamKey.Value.MainKey.ToString() : "B";
            sb.Append("\n<color=orange>Lore Accurate Demigods</color>\n");
            // placeholders {T} {B} {H} {K} {R} {V} each resolve to the key the player has set
            string halfKey = Plugin.WorldEaterKey.Value.MainKey.ToString();
            // The Added text substitutes only {T}, {B} and {H}.
            sb.Append(Loc.T(lore.Added).Replace("{T}", throwKey).Replace("{B}", beamKey).Replace("{H}", halfKey)).Append("\n");
            if (Items.TryGetValue(god, out ItemLore[] rows))
            {
                Learn(player); // catch anything held since the last inventory change
                foreach (ItemLore il in rows)
                {
                    // The LAD_ throne, chariot, ray and hive rows are not in Tracked, so Learn
                    // never marks them, and they appear only if a marker for them is already in
                    // custom data.
                    if (Known(player, il.Item))
                    {
                        // Item lines substitute all six placeholders.
                        sb.Append(Loc.T(il.Text).Replace("{T}", throwKey).Replace("{B}", beamKey).Replace("{H}", halfKey).Replace("{K}", Plugin.BarkKey.Value.MainKey.ToString()).Replace("{R}", Plugin.RayKey.Value.MainKey.ToString()).Replace("{V}", Plugin.HiveKey.Value.MainKey.ToString())).Append("\n");
                    }
                }
            }
        }

        return sb.ToString();
    }

    // Record items as they're collected
    [HarmonyPatch(typeof(Inventory), "Changed")]
    private static class Inventory_Changed_Patch
    {
        /// <summary>
        /// Inventories other than the local player's own, such as containers, are ignored.
        /// </summary>
        private static void Postfix(Inventory __instance)
        {
            Player player = Player.m_localPlayer;
            if (player != null && player.GetInventory() == __instance)
            {
                Learn(player);
            }
        }
    }

    // Codex page = the page text prepended to the first entry of the active effects page
    [HarmonyPatch(typeof(TextsDialog), "AddActiveEffects")]
    private static class TextsDialog_AddActiveEffects_Patch
    {
        private static void Postfix(TextsDialog __instance)
        {
            List<TextsDialog.TextInfo> list = texts(__instance);
            // Text is only built when a local player exists and the list has at least one entry to
            // attach to.
            string page = Player.m_localPlayer != null && list.Count > 0 ? Text(Player.m_localPlayer) : null;
            if (page != null)
            {
                // The page is joined to the front of the first entry with a newline, so it shows
                // above that entry's own text.
                list[0].m_text = page + "\n" + list[0].m_text;
            }
        }
    }
}
