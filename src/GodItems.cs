/*
 * Registers the gods' items as Jotunn clones of vanilla prefabs once vanilla prefabs are
 * available, replacing their visuals, icons and stats. Harmony patches then keep the items with
 * their gods. The local player's Update runs a sweep every 0.3 seconds that drops the broken
 * hammer from anyone not Thor. EquipItem, ItemDrop.Interact and GetAvailableRecipes refuse
 * equipping, lifting and seeing recipes, and a player with no god yet gets a 30-second grace
 * first. Refused lifts share one attempt counter that escalates into lightning shocks and
 * eventually lets the whole hammer go. The whole hammer's upgrade gets a flat metal cost and a
 * fixed station level, its swing is slowed, and each hammer craft is checked afterwards to take
 * any ingredients it left behind.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// The gods' items, registered through Jotunn as clones of vanilla prefabs: Thor's star
    /// shard, broken and whole Mjolnir, rune grip and gauntlets, Njord's cane and eye patch,
    /// Kvasir's poetry book and honey bark. Also guards who may wield, lift and craft them.
    /// </summary>
    internal static class GodItems
    {
        public const string StarShard = "ThorStarShard";
        public const string Mjolnir = "ThorShatteredMjolnir";     // broken, lesser
        public const string PoetryBook = "KvasirPoetryBook";
        public const string Cane = "NjordCane";
        public const string EyePatch = "NjordWorldEaterPatch";
        public const string HoneyBark = "KvasirHoneyBark";
        public const string RuneGrip = "ThorRuneGrip";
        public const string Gauntlets = "ThorJarngreipr";

        // Whole Mjolnir: rebuilt at the forge from the broken hammer, a star shard and the grip
        public const string WholeMjolnir = "ThorMjolnir";
        /// <summary>
        /// Set before any registration work starts, so a later call to Register does nothing, even
        /// if the first attempt threw.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Time.time at which the next inventory sweep may run. Setting it to zero forces a sweep
        /// on the local player's next Update.
        /// </summary>
        private static float nextSweep;

        // The whole hammer's growth: quality 1 when crafted, upgradable up to 4
        public const int WholeMaxLevel = 4;
        /// <summary>
        /// Charged for each upgrade metal at every upgrade step, flat rather than growing. Going
        /// from quality 1 to 4 takes three upgrades, so 30 of each of the six metals. The GetAmount
        /// patch also uses this value as a quick filter.
        /// </summary>
        public const int WholeUpgradeCost = 10;

        // added per quality level above the first
        public const float WholeBluntPerLevel = 10f;         // 110 → 120 → 130 → 140
        public const float WholeLightningPerLevel = 10f;     // 35 → 45 → 55 → 65
        public const float WholeSwing = 0.85f;               // animation speed while swinging it
        /// <summary>
        /// The black-forge upgrade recipe, kept so the patches below can recognise it by reference.
        /// It is null until AddWholeMjolnir has run.
        /// </summary>
        private static Recipe wholeUpgrade;
        /// <summary>
        /// Null when the CustomItem got no recipe; the recipe-list patch then lets every recipe
        /// through.
        /// </summary>
        private static Recipe wholeCraft;     // the craft recipe, kept off the upgrade list

        /// <summary>
        /// True for either hammer, broken or whole, matched by drop prefab name through IsItem.
        /// False for a null item.
        /// </summary>
        public static bool IsMjolnir(ItemDrop.ItemData item) =>
            IsItem(item, Mjolnir) || IsItem(item, WholeMjolnir);

        // a player with no god chosen yet is given this long before the items are refused
        private const float GodGrace = 30f;
        /// <summary>
        /// The player the grace period is timed for. Checking a different Player instance restarts
        /// the grace clock for that player.
        /// </summary>
        private static Player graceFor;
        /// <summary>
        /// Time.time at which graceFor was first checked.
        /// </summary>
        private static float graceStart;

        // how long a failed lift is remembered
        private const float AttemptMemory = 30f;

        /// <summary>
        /// Only subscribes to the event. Register guards itself, so a repeated event registers
        /// nothing twice.
        /// </summary>
        public static void Init() =>
            PrefabManager.OnVanillaPrefabsAvailable += Register;

        /// <summary>
        /// Adds every item, then the other registrations, inside one try block. An exception is
        /// logged and skips every step after the failing one. Because registered is already true,
        /// no later event retries.
        /// </summary>
        private static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            try
            {
                AddStarShard();
                AddMjolnir();
                AddWholeMjolnir();
                AddRuneGrip();
                // The gauntlets are added before the book, so the first material ReplaceVisual
                // stores as BookModel.BaseMaterial comes from the gauntlets' clone.
                AddGauntlets();
                AddPoetryBook();
                AddCane();
                AddEyePatch();
                AddHoneyBark();
                RootBeast.Register();
                Thrones.Register();
                Chariots.Register();
                NjordRay.Register();
            }
            catch (Exception ex)
            {
                Plugin.Log("Item registration failed: " + ex);
            }
        }

        private static void AddStarShard()
        {
            // Cloned from silver ore. Only the stack size, weight, teleport flag and a pale-blue
            // point light are changed.
            var it = new CustomItem(StarShard, "SilverOre", new ItemConfig
            {
                Name = "$lad_item_star_shard",
                Description = "$lad_item_star_shard_desc"
            });

            var shared = it.ItemDrop.m_itemData.m_shared;
            shared.m_maxStackSize = 10;
            shared.m_weight = 2f;
            shared.m_teleportable = true;
            AddGlow(it.ItemPrefab, new Color(0.75f, 0.85f, 1f), 1.2f, 2f);
            ItemManager.Instance.AddItem(it);
        }

        private static void AddMjolnir()
        {
            // Crafted at forge level 1 from a silver mace plus one star shard. The DoCrafting
            // check later makes sure these amounts were actually paid.
            var it = new CustomItem(Mjolnir, "MaceSilver", new ItemConfig
            {
                Name = "$lad_item_mjolnir",
                Description = "$lad_item_mjolnir_desc",
                CraftingStation = "forge",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("MaceSilver", 1, 0),
                    new RequirementConfig(StarShard, 1, 0)
                }
            });

            var shared = it.ItemDrop.m_itemData.m_shared;
            // a silver mace, hitting with thunder
            shared.m_damages = new HitData.DamageTypes { m_blunt = 85f, m_lightning = 35f };
            shared.m_damagesPerLevel = default;   // broken: never upgrades
            shared.m_maxQuality = 1;
            // Clearing the attack status effect removes whatever effect the cloned mace applied on
            // hit.
            shared.m_attackStatusEffect = null;
            shared.m_teleportable = true;

            // blockable: take the shield's blocking, mace feel otherwise
            var shield = PrefabManager.Instance.GetPrefab("ShieldBlackmetal");
            var shieldData = shield != null ? shield.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shieldData != null)
            {
                shared.m_blockPower = shieldData.m_blockPower;
                shared.m_blockPowerPerLevel = shieldData.m_blockPowerPerLevel;
                shared.m_deflectionForce = shieldData.m_deflectionForce;
                shared.m_deflectionForcePerLevel = shieldData.m_deflectionForcePerLevel;
                shared.m_timedBlockBonus = shieldData.m_timedBlockBonus;
            }

            // The mace's meshes are hidden, and MjolnirModel.Build is placed on the largest mesh
            // of each top-level child group.
            ReplaceViews(it.ItemPrefab, MjolnirModel.Build);
            // The clone's attach/effects child is switched off when present, so only the new model
            // shows.
            var fx = it.ItemPrefab.transform.Find("attach/effects");
            if (fx != null)
            {
                fx.gameObject.SetActive(false);
            }

            // Rendered after the views are replaced, so the sprite is taken of the new hammer. A
            // failed render keeps the mace's icon.
            RenderIcon(it, Quaternion.Euler(10f, 40f, 30f));
            ItemManager.Instance.AddItem(it);
        }

        // the grip with the runes in it: the last piece needed to make Mjolnir whole
        private static void AddRuneGrip()
        {
            // Every renderer of the ore clone, inactive ones included, is hidden before the grip
            // is built on the prefab root.
            var it = new CustomItem(RuneGrip, "SilverOre", new ItemConfig
            {
                Name = "$lad_item_grip",
                Description = "$lad_item_grip_desc"
            });

            var shared = it.ItemDrop.m_itemData.m_shared;
            shared.m_maxStackSize = 1;
            shared.m_weight = 1f;
            shared.m_teleportable = true;
            foreach (var r in it.ItemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }

            MjolnirModel.BuildGrip(it.ItemPrefab.transform);
            AddGlow(it.ItemPrefab, new Color(1f, 0.8f, 0.45f), 0.8f, 1.5f);
            RenderIcon(it, Quaternion.Euler(20f, 30f, 35f));
            ItemManager.Instance.AddItem(it);
        }

        // Mjolnir proper: what broken hammer + shard + grip add up to at the forge
        private static void AddWholeMjolnir()
        {
            // Crafted at quality 1 from one each of the broken hammer, a star shard and the rune
            // grip.
            var it = new CustomItem(WholeMjolnir, "MaceSilver", new ItemConfig
            {
                Name = "$lad_item_mjolnir_whole",
                Description = "$lad_item_mjolnir_whole_desc",
                CraftingStation = "forge",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig(Mjolnir, 1, 0),
                    new RequirementConfig(StarShard, 1, 0),
                    new RequirementConfig(RuneGrip, 1, 0)
                }
            });

            var shared = it.ItemDrop.m_itemData.m_shared;
            // each upgrade adds to what it already carries
            shared.m_damages = new HitData.DamageTypes { m_blunt = 110f, m_lightning = 35f };
            shared.m_damagesPerLevel = new HitData.DamageTypes
            {
                m_blunt = WholeBluntPerLevel,
                m_lightning = WholeLightningPerLevel
            };
            shared.m_maxQuality = WholeMaxLevel;
            shared.m_attackStatusEffect = null;
            shared.m_teleportable = true;
            shared.m_useDurability = false;
            shared.m_weight = 500f;

            // blockable, with the carapace shield's blocking
            var shield = PrefabManager.Instance.GetPrefab("ShieldCarapace");
            var shieldData = shield != null ? shield.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shieldData != null)
            {
                shared.m_blockPower = shieldData.m_blockPower;
                shared.m_blockPowerPerLevel = shieldData.m_blockPowerPerLevel;
                shared.m_deflectionForce = shieldData.m_deflectionForce;
                shared.m_deflectionForcePerLevel = shieldData.m_deflectionForcePerLevel;
                shared.m_timedBlockBonus = shieldData.m_timedBlockBonus;
            }
            // MjolnirThief is handed the whole hammer's shared data once its damage and block
            // stats are final.
            MjolnirThief.Remember(shared);

            ReplaceViews(it.ItemPrefab, MjolnirModel.BuildWhole);
            var fx = it.ItemPrefab.transform.Find("attach/effects");
            if (fx != null)
            {
                fx.gameObject.SetActive(false);
            }

            RenderIcon(it, Quaternion.Euler(10f, 40f, 30f));
            ItemManager.Instance.AddItem(it);
            // Captured after AddItem. It stays null when Jotunn created no recipe.
            wholeCraft = it.Recipe != null ? it.Recipe.Recipe : null;

            // upgraded at the black forge: one requirement per metal
            var cost = new List<RequirementConfig>();
            foreach (string metal in WholeUpgradeMetals)
            {
                cost.Add(new RequirementConfig(metal, 0, WholeUpgradeCost));
            }

            var recipe = new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_ThorMjolnir_Upgrade",
                Item = WholeMjolnir,
                CraftingStation = "blackforge",
                MinStationLevel = 1,
                Requirements = cost.ToArray()
            });
            // Marked upgrade-only, so this recipe never crafts a new hammer; the forge recipe
            // remains the only way to make one.
            recipe.Recipe.m_noCraftOnlyUpgrade = true;
            wholeUpgrade = recipe.Recipe;
            ItemManager.Instance.AddRecipe(recipe);
        }

        // the local player swinging the whole Mjolnir
        private static bool SwingsWhole(Character c)
        {
            // Only the local player counts, and the current weapon must be the whole hammer, so
            // the broken one swings at normal speed.
            return c is Humanoid h && c == Player.m_localPlayer
                && IsItem(h.GetCurrentWeapon(), WholeMjolnir);
        }

        // cloned from the first trinket prefab found, falling back to the strength belt
        private static void AddGauntlets()
        {
            // Used only when the cache holds no trinket. Otherwise the first trinket the cache
            // enumerates is cloned, so which one depends on that order.
            string belt = "BeltStrength";
            foreach (var kv in PrefabManager.Cache.GetPrefabs(typeof(ItemDrop)))
            {
                if (kv.Value is ItemDrop drop &&
                    drop.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
                {
                    belt = drop.gameObject.name;
                    break;
                }
            }

            var it = new CustomItem(Gauntlets, belt, new ItemConfig
            {
                Name = "$lad_item_gauntlets",
                Description = "$lad_item_gauntlets_desc"
            });
            var shared = it.ItemDrop.m_itemData.m_shared;
            // The clone keeps none of the trinket's modifiers, equip, set or adrenaline effects,
            // and it gets no armor.
            ClearModifiers(shared);
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_fullAdrenalineSE = null;
            shared.m_maxAdrenaline = 99999f;
            shared.m_armor = 0f;
            shared.m_weight = 4f;
            shared.m_teleportable = true;
            shared.m_maxQuality = 1;
            // ReplaceVisual hides the trinket's meshes and builds the gauntlets under each hidden
            // mesh's parent.
            ReplaceVisual(it.ItemPrefab, GauntletFx.BuildDrop);
            RenderIcon(it, Quaternion.Euler(60f, 20f, 0f));
            ItemManager.Instance.AddItem(it);
        }

        // Kvasir's poetry book, with its own model and icon
        private static void AddPoetryBook()
        {
            // Same trinket search as the gauntlets. Here the icon comes from IconFactory instead
            // of a render.
            string belt = "BeltStrength";
            foreach (var kv in PrefabManager.Cache.GetPrefabs(typeof(ItemDrop)))
            {
                if (kv.Value is ItemDrop drop &&
                    drop.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
                {
                    belt = drop.gameObject.name;
                    break;
                }
            }

            var it = new CustomItem(PoetryBook, belt, new ItemConfig
            {
                Name = "$lad_item_book",
                Description = "$lad_item_book_desc",
                Icons = new[] { IconFactory.Book() }
            });

            var shared = it.ItemDrop.m_itemData.m_shared;
            ClearModifiers(shared);
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_fullAdrenalineSE = null;
            shared.m_maxAdrenaline = 99999f;
            shared.m_weight = 1f;
            shared.m_teleportable = true;
            shared.m_maxQuality = 1;
            // BookModel.Build makes the visual. BookModel.BaseMaterial was already set by
            // whichever clone reached ReplaceVisual first.
            ReplaceVisual(it.ItemPrefab, BookModel.Build);
            ItemManager.Instance.AddItem(it);
        }

        // Njord's patch over one eye
        private static void AddEyePatch()
        {
            // Thin wrapper: the patch and the bark differ only in name, texts, icon, weight and
            // drop visual.
            AddTrinket(EyePatch, "$lad_item_patch", "$lad_item_patch_desc",
                IconFactory.EyePatch(), 0.3f, WorldEaterArt.BuildDrop);
        }

        // Kvasir's honey bark
        private static void AddHoneyBark()
        {
            AddTrinket(HoneyBark, "$lad_item_bark", "$lad_item_bark_desc",
                KvasirBarkArt.Icon(), 0.2f, KvasirBarkArt.BuildDrop);
        }

        // the book, patch and bark share one shape: trinket clone, no modifiers, no levels
        private static void AddTrinket(string name, string title, string description, Sprite icon,
            float weight, Func<Transform, GameObject> build)
        {
            string belt = "BeltStrength";
            foreach (var kv in PrefabManager.Cache.GetPrefabs(typeof(ItemDrop)))
            {
                if (kv.Value is ItemDrop drop &&
                    drop.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
                {
                    belt = drop.gameObject.name;
                    break;
                }
            }

            // The icon is supplied up front, so these trinkets need no render.
            var it = new CustomItem(name, belt, new ItemConfig
            {
                Name = title,
                Description = description,
                Icons = new[] { icon }
            });

            var shared = it.ItemDrop.m_itemData.m_shared;
            ClearModifiers(shared);
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_fullAdrenalineSE = null;
            shared.m_maxAdrenaline = 99999f;
            shared.m_weight = weight;
            shared.m_teleportable = true;
            shared.m_maxQuality = 1;
            ReplaceVisual(it.ItemPrefab, build);
            ItemManager.Instance.AddItem(it);
        }

        // the items that occupy their own slot
        public static bool OwnSlot(ItemDrop.ItemData item) =>
            IsItem(item, PoetryBook) || IsItem(item, EyePatch)
                                     || IsItem(item, HoneyBark) || IsItem(item, Gauntlets);

        // Njord's cane: a two-handed staff without durability or levels
        private static void AddCane()
        {
            // Cloned from the ice staff. Its type becomes a two-handed weapon, and its durability,
            // quality levels and attack status effect are removed.
            var it = new CustomItem(Cane, "StaffIceShards", new ItemConfig
            {
                Name = "$lad_item_cane",
                Description = "$lad_item_cane_desc"
            });

            var shared = it.ItemDrop.m_itemData.m_shared;
            shared.m_useDurability = false;
            shared.m_teleportable = true;
            shared.m_maxQuality = 1;
            shared.m_attackStatusEffect = null;
            shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;

            // the ice staff's particles and lights go
            foreach (var ps in it.ItemPrefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The root is skipped, because deactivating it would deactivate the whole prefab;
                // only child particle objects are switched off.
                if (ps.gameObject != it.ItemPrefab)
                {
                    ps.gameObject.SetActive(false);
                }
            }
            foreach (var l in it.ItemPrefab.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }

            ReplaceViews(it.ItemPrefab, CaneModel.Build);
            RenderIcon(it, Quaternion.Euler(0f, 90f, 35f));
            ItemManager.Instance.AddItem(it);
        }

        /// <summary>
        /// Hides every renderer that has a mesh and groups the mesh filters by the direct child of
        /// the prefab they sit under. Within each group only the mesh with the largest bounds, by
        /// squared size, is used. build then gets that mesh's transform, its local bounds and its
        /// material, once per group. Example: a child holding a 0.2-wide and a 1.5-wide mesh yields
        /// one call, for the 1.5-wide one.
        /// </summary>
        private static void ReplaceViews(GameObject prefab, Action<Transform, Bounds, Material> build)
        {
            var groups = new Dictionary<Transform, MeshFilter>();
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var r = mf.GetComponent<Renderer>();
                if (mf.sharedMesh == null || r == null)
                {
                    continue;
                }

                r.enabled = false;
                var g = mf.transform;
                // Walks up until the parent is the prefab root, so g ends up as the top-level
                // child. A filter on the root itself forms its own group.
                while (g.parent != null && g.parent != prefab.transform)
                {
                    g = g.parent;
                }
                if (!groups.TryGetValue(g, out var best)
                    || mf.sharedMesh.bounds.size.sqrMagnitude > best.sharedMesh.bounds.size.sqrMagnitude)
                {
                    groups[g] = mf;
                }
            }

            foreach (var mf in groups.Values)
            {
                build(mf.transform, mf.sharedMesh.bounds, mf.GetComponent<Renderer>().sharedMaterial);
            }
        }

        /// <summary>
        /// Replaces the icon list with a single rendered sprite. A null sprite or an exception
        /// leaves the cloned icons in place; exceptions are logged with the prefab name.
        /// </summary>
        private static void RenderIcon(CustomItem item, Quaternion rotation)
        {
            try
            {
                var sprite = RenderManager.Instance.Render(item.ItemPrefab, rotation);
                if (sprite != null)
                {
                    item.ItemDrop.m_itemData.m_shared.m_icons = new[] { sprite };
                }
            }
            catch (Exception ex)
            {
                Plugin.Log("Icon render failed for " + item.ItemPrefab.name + ": " + ex.Message);
            }
        }

        // every equipment modifier zeroed and the damage modifiers cleared
        private static void ClearModifiers(ItemDrop.ItemData.SharedData shared)
        {
            // Uses reflection over SharedData's public fields. Every float whose name ends in
            // Modifier is set to 0, including any such field the game adds.
            foreach (var f in typeof(ItemDrop.ItemData.SharedData).GetFields())
            {
                if (f.FieldType == typeof(float) && f.Name.EndsWith("Modifier"))
                {
                    f.SetValue(shared, 0f);
                }
            }

            // Player's own list of modifier fields, if this game version has it
            if (HarmonyLib.AccessTools.Field(typeof(Player), "s_equipmentModifierSourceFields")
                    ?.GetValue(null) is System.Reflection.FieldInfo[] sources)
            {
                // Only the float fields from that list are zeroed; other field types are left as
                // they are.
                foreach (var f in sources)
                {
                    if (f.FieldType == typeof(float))
                    {
                        f.SetValue(shared, 0f);
                    }
                }
            }

            // A new empty list, so the clone no longer carries the source item's damage modifiers.
            shared.m_damageModifiers = new List<HitData.DamageModPair>();
        }

        private static void AddGlow(GameObject prefab, Color color, float intensity, float range)
        {
            // A child object holding a point light without shadows, so the item glows wherever its
            // prefab is shown.
            var go = new GameObject("lad_glow");
            go.transform.SetParent(prefab.transform, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            light.shadows = LightShadows.None;
        }

        // hides the clone's meshes and builds the new visual under each of their parents;
        // the first hidden material becomes the book's base material
        private static void ReplaceVisual(GameObject prefab, Func<Transform, GameObject> build)
        {
            // Parents of the hidden meshes. build runs once for each of them.
            var groups = new List<Transform>();
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is MeshRenderer or SkinnedMeshRenderer)
                {
                    // BookModel.BaseMaterial is static and set only once, from the first mesh
                    // renderer met across all calls.
                    if (BookModel.BaseMaterial == null)
                    {
                        BookModel.BaseMaterial = r.sharedMaterial;
                    }
                    r.enabled = false;
                    if (!groups.Contains(r.transform.parent))
                    {
                        groups.Add(r.transform.parent != null ? r.transform.parent : prefab.transform);
                    }
                }
            }

            // A clone with no mesh renderers still gets its visual, built on the root.
            if (groups.Count == 0)
            {
                groups.Add(prefab.transform);
            }

            foreach (var g in groups)
            {
                build(g);
            }
        }

        /// <summary>
        /// Matches by the drop prefab's name, cached per GameObject so each prefab's name is read
        /// only once. A null item or an item without a drop prefab gives false.
        /// </summary>
        public static bool IsItem(ItemDrop.ItemData item, string prefabName)
        {
            GameObject drop = item != null ? item.m_dropPrefab : null;
            if (drop == null)
            {
                return false;
            }
            if (!prefabNames.TryGetValue(drop, out string name))
            {
                name = drop.name;
                prefabNames[drop] = name;
            }
            return name == prefabName;
        }

        /// <summary>
        /// Stable hashes of the two hammer prefab names, computed once through GetStableHashCode.
        /// </summary>
        public static readonly int MjolnirHash = Mjolnir.GetStableHashCode();
        public static readonly int WholeMjolnirHash = WholeMjolnir.GetStableHashCode();
        /// <summary>
        /// Filled by IsItem and keyed by prefab object. It is never cleared.
        /// </summary>
        private static readonly Dictionary<UnityEngine.GameObject, string> prefabNames = new();

        // true when the player is surely not the given god: a player without a god is
        // given a grace period first
        private static bool SurelyNot(Player player, string god)
        {
            // Restarts the grace clock whenever a different player is checked. The same player
            // keeps the time it was first seen.
            if (player != graceFor)
            {
                graceFor = player;
                graceStart = Time.time;
            }
            string current = Plugin.GodName(player);
            // Example: a player first checked at t=100 with no god is not refused until t=130.
            // From then on a null god differs from every god name, so the player counts as surely
            // not.
            if (current == null && Time.time - graceStart < GodGrace)
            {
                return false;
            }
            // Once a god is chosen the grace plays no part, and any other god is refused at once.
            return current != god;
        }

        // the broken Mjolnir in anyone's inventory but Thor's is dropped in front of them
        private static void Sweep(Player player)
        {
            // Thor, or a godless player still inside the grace period, keeps the hammer.
            if (!SurelyNot(player, "Thor"))
            {
                return;
            }

            var inventory = player.GetInventory();
            ItemDrop.ItemData hammer = null;
            // Only the first broken hammer found is dropped. Any further one goes on a later
            // sweep, 0.3 seconds on. The whole hammer is never swept.
            foreach (var item in inventory.GetAllItems())
            {
                if (IsItem(item, Mjolnir))
                {
                    hammer = item;
                    break;
                }
            }
            if (hammer == null)
            {
                return;
            }

            // The hammer is unequipped, removed, then dropped as a single item 1.2 ahead of and 1
            // above the player's position.
            player.UnequipItem(hammer, false);
            inventory.RemoveItem(hammer);
            Vector3 forward = player.transform.forward;
            Vector3 at = player.transform.position + forward * 1.2f + Vector3.up * 1f;
            var dropped = ItemDrop.DropItem(hammer, 1, at, Quaternion.identity);
            if (dropped != null)
            {
                StandUpright(dropped);
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_heavy"));
        }

        // the hammer stands upright on the ground, head down, and no longer moves
        internal static void StandUpright(ItemDrop drop)
        {
            // Auto-pickup is turned off, so lifting the hammer takes an interaction.
            drop.m_autoPickup = false;
            var model = drop.GetComponentInChildren<MjolnirModel>();
            // Without a MjolnirModel child, the drop is neither moved nor frozen.
            if (model == null)
            {
                return;
            }

            Transform t = drop.transform;
            // Rotates the whole drop so the model's up axis points straight down.
            t.rotation = Quaternion.FromToRotation(model.transform.up, Vector3.down) * t.rotation;
            // half is the model's length along its own y axis, scaled to world size.
            float half = model.Length * model.transform.lossyScale.y;
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            float floor = t.position.y - 1f;
            // Casts down from 3 above the model for up to 10 + half, ignoring triggers. With no
            // hit, the floor is taken as 1 below the drop.
            if (Physics.Raycast(model.transform.position + Vector3.up * 3f, Vector3.down,
                    out var hit, 10f + half, mask, QueryTriggerInteraction.Ignore))
            {
                floor = hit.point.y;
            }
            // Shifts the drop so the model's pivot sits half above the floor. Example: with the
            // pivot at y 5, the floor at 2 and half at 0.5, the shift is −2.5 and the pivot ends
            // at 2.5.
            t.position += Vector3.up * (floor + half - model.transform.position.y);
            var rb = drop.GetComponent<Rigidbody>();
            // Velocities are cleared before the body is made kinematic. A body that is already
            // kinematic is left as it is.
            if (rb != null && !rb.isKinematic)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }
        }

        /// <summary>
        /// Count of refused lifts, shared by every hammer on the ground. Interact also reads it to
        /// decide when the whole hammer gives way.
        /// </summary>
        private static int liftAttempts;
        /// <summary>
        /// Time.time of the last counted attempt. A gap longer than AttemptMemory resets the count.
        /// </summary>
        private static float lastAttempt;

        // the first two attempts only hum; every attempt after that shocks harder and pushes
        // further. The count is forgotten after a pause
        private static void RefuseLift(Player player, ItemDrop hammer)
        {
            // Example: attempts at t=10, 20 and 55. The third comes 35 seconds after the second,
            // so the count starts over and it only hums.
            if (Time.time - lastAttempt > AttemptMemory)
            {
                liftAttempts = 0;
            }
            lastAttempt = Time.time;
            liftAttempts++;

            if (liftAttempts < 3)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_budge"));
                RuneSound.Play(NorseDemigods.Resources.SfxElectricity, hammer.transform.position,
                    0.4f, 1.3f, 20f);
                return;
            }

            int n = liftAttempts - 2;   // the number of this shock
            // Shock n deals 6·1.6^(n−1) lightning with 25+12n push. Attempt 3 is n=1, giving 6 and
            // 37. Attempt 4 is n=2, giving 9.6 and 49. Attempt 5 is n=3, giving about 15.4 and 61.
            float bolt = 6f * Mathf.Pow(1.6f, n - 1);
            Vector3 center = player.GetCenterPoint();
            Vector3 centerOf = hammer.transform.position + Vector3.up * 0.3f;
            // The direction runs from the hammer's centre to the player, so the hit throws the
            // player away from the hammer.
            Vector3 to = center - centerOf;
            to.y = Mathf.Max(to.y, 0.2f);   // always pushed a little upward
            player.Damage(new HitData
            {
                m_damage = { m_lightning = bolt },
                m_point = center,
                m_dir = to.normalized,
                m_pushForce = 25f + 12f * n,
                m_staggerMultiplier = 10f
            });
            MjolnirShockFx.Spawn(centerOf, player, n);
            player.Message(MessageHud.MessageType.Center,
                n == 1 ? Loc.T("lad_mjolnir_shock") : Loc.T("lad_mjolnir_shock_more", n));
        }

        // The whole hammer's upgrade takes all six metals, a flat amount per level
        private static readonly string[] WholeUpgradeMetals = { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal" };
        /// <summary>
        /// The upgrade recipe's requirement objects, filled by the GetAmount patch on its first
        /// matching call.
        /// </summary>
        private static readonly HashSet<Piece.Requirement> wholeCosts = new();
        /// <summary>
        /// Accessors for Character.m_animator and CharacterAnimEvent.m_character, used by the two
        /// swing-speed patches.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> characterAnimator =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> animEventCharacter =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        // the craft recipe never shows up as an upgrade of an existing hammer
        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        private static class InventoryGui_AddRecipeToList_Patch
        {
            private static bool Prefix(Recipe recipe, ItemDrop.ItemData item)
            {
                // A non-null item means the list is being built for an existing item. Only then is
                // the craft recipe left out, because returning false skips the original method.
                return item == null || wholeCraft == null || recipe != wholeCraft;
            }
        }

        // the upgrade needs only the first station level, whatever the quality
        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private static class Recipe_GetRequiredStationLevel_Patch
        {
            private static void Postfix(Recipe __instance, ref int __result)
            {
                // Whatever station level the upgrade would require at any quality is replaced by
                // 1.
                if (wholeUpgrade != null && __instance == wholeUpgrade)
                {
                    __result = 1;
                }
            }
        }

        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        private static class Requirement_GetAmount_Patch
        {
            // the upgrade's metals cost the same flat amount at every level
            private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                // Quality 1, meaning a fresh craft, and requirements whose per-level amount
                // differs from the upgrade cost return untouched, before the set is consulted.
                if (qualityLevel <= 1 || wholeUpgrade == null
                    || __instance.m_amountPerLevel != WholeUpgradeCost)
                {
                    return;
                }
                // Filled on the first call that passes the filter, from the upgrade recipe's
                // resources, and never refilled after that.
                if (wholeCosts.Count == 0 && wholeUpgrade.m_resources != null)
                {
                    foreach (var r in wholeUpgrade.m_resources)
                    {
                        wholeCosts.Add(r);
                    }
                }
                // Matched by reference, so other recipes that also charge 10 per level keep their
                // own growing amounts.
                if (wholeCosts.Contains(__instance))
                {
                    __result = WholeUpgradeCost;
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Humanoid_StartAttack_Patch
        {
            private static void Postfix(Humanoid __instance, bool __result)
            {
                // Speed changes only when the attack actually started. The animator is read from
                // Character's private m_animator field.
                if (__result && SwingsWhole(__instance))
                {
                    var anim = characterAnimator.Invoke(__instance);
                    if (anim != null)
                    {
                        anim.speed = WholeSwing;
                    }
                }
            }
        }

        // the animation speed the attack requests is scaled the same way while swinging it
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static class CharacterAnimEvent_Speed_Patch
        {
            /// <summary>
            /// Multiplies the requested scale, so an attack asking for 1.2 gets 1.02 while the
            /// whole hammer is swung.
            /// </summary>
            private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
            {
                var character = animEventCharacter.Invoke(__instance);
                if (character != null && character.InAttack() && SwingsWhole(character))
                {
                    speedScale *= WholeSwing;
                }
            }
        }

        // a hammer on the ground can't be picked up by anyone but Thor
        [HarmonyPatch(typeof(ItemDrop), "Interact")]
        private static class ItemDrop_Interact_Patch
        {
            private static bool Prefix(ItemDrop __instance, Humanoid character, bool repeat, ref bool __result)
            {
                // Other characters, remote players, drops without a MjolnirGround component, Thor,
                // and godless players still in grace all go through to the original Interact.
                if (character is not Player player || player != Player.m_localPlayer
                    || __instance.GetComponent<MjolnirGround>() == null
                    || !SurelyNot(player, "Thor"))
                {
                    return true;
                }
                // after eight recent attempts the whole hammer finally gives way
                // (repeat = holding the key, which is the same attempt)
                if (!repeat && IsItem(__instance.m_itemData, WholeMjolnir)
                    && liftAttempts >= 8 && Time.time - lastAttempt <= AttemptMemory)
                {
                    liftAttempts = 0;
                    player.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_lifted"));
                    return true;
                }
                // Refused: the result is false and the original Interact is skipped. Only a fresh
                // key press counts as an attempt and triggers a shock.
                __result = false;
                if (!repeat)
                {
                    RefuseLift(player, __instance);
                }
                return false;
            }
        }

        // the inventory sweep runs for the local player every 0.3 seconds
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Other players' Updates neither run a sweep nor move nextSweep.
                if (Time.time >= nextSweep && __instance == Player.m_localPlayer)
                {
                    nextSweep = Time.time + 0.3f;
                    Sweep(__instance);
                }
            }
        }

        // equipping another god's item is refused; the sweep drops a refused hammer at once
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Humanoid_EquipItem_Patch
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only the local player is checked. Null items and other humanoids equip normally.
                if (item == null || __instance != Player.m_localPlayer)
                {
                    return true;
                }

                // The cast holds because the instance was just found equal to the local player.
                var player = (Player)__instance;
                if (IsItem(item, Cane) && SurelyNot(player, "Njord"))
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("lad_cane_only"));
                    __result = false;
                    return false;
                }
                // Only the broken hammer is refused here; the whole hammer is not checked.
                if (IsItem(item, Mjolnir) && SurelyNot(player, "Thor"))
                {
                    // Zeroing nextSweep makes the very next Player.Update sweep, which drops the
                    // refused hammer.
                    nextSweep = 0f;
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        // only Thor sees the hammer recipes
        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        private static class Player_GetAvailableRecipes_Patch
        {
            private static void Postfix(Player __instance, ref List<Recipe> available)
            {
                // Unlike the equip and lift checks, this one does not go through SurelyNot and its
                // grace period.
                if (Plugin.IsGod(__instance, "Thor"))
                {
                    return;
                }

                // Matched by the recipe item's prefab name. Null recipes or recipes without an
                // item stay in the list.
                available.RemoveAll(r => r != null && r.m_item != null
                    && (r.m_item.name == Mjolnir
                        || r.m_item.name == WholeMjolnir));
            }
        }

        // Snapshot of the inventory before a hammer is crafted, to check the cost was paid
        private sealed class CraftCheck
        {
            /// <summary>
            /// Recipe is the one being crafted. Made is how many of its item the player held
            /// beforehand, and Had maps each ingredient's shared name to the count held beforehand.
            /// </summary>
            public Recipe Recipe;
            public int Made;
            public readonly Dictionary<string, int> Had = new();
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class InventoryGui_DoCrafting_Patch
        {
            // counts the hammer and its ingredients before any other patch runs
            [HarmonyPriority(Priority.First)]
            private static void Prefix(InventoryGui __instance, Player player, out CraftCheck __state)
            {
                // A null state makes the postfix do nothing. That happens with no player or
                // recipe, during an upgrade, or for any item other than the two hammers.
                __state = null;
                var recipe = craftRecipe.Invoke(__instance);
                if (player == null || recipe == null || recipe.m_item == null || recipe.m_resources == null
                    || craftUpgradeItem.Invoke(__instance) != null)
                {
                    return;
                }
                // only the two hammers' crafts are checked
                string item = recipe.m_item.name;
                if (item != Mjolnir && item != WholeMjolnir)
                {
                    return;
                }

                var inv = player.GetInventory();
                // Counts go by the shared m_name, so every stack carrying that name adds to the
                // total.
                __state = new CraftCheck { Recipe = recipe, Made = Count(inv, recipe.m_item.m_itemData.m_shared.m_name) };
                foreach (var r in recipe.m_resources)
                {
                    if (r?.m_resItem != null)
                    {
                        string name = r.m_resItem.m_itemData.m_shared.m_name;
                        __state.Had[name] = Count(inv, name);
                    }
                }
            }

            // after all other patches: if a hammer was made but ingredients weren't taken,
            // take what is still owed (not with the no-cost cheat or world setting)
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player player, CraftCheck __state)
            {
                // Skipped when crafting is free, through the cheat or the NoCraftCost global key,
                // or when there is no ZoneSystem to ask.
                if (__state == null || player == null || player.NoCostCheat()
                    || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
                {
                    return;
                }

                var inv = player.GetInventory();
                // If the hammer count did not rise, nothing was made and nothing is owed.
                if (Count(inv, __state.Recipe.m_item.m_itemData.m_shared.m_name) <= __state.Made)
                {
                    return;
                }

                foreach (var r in __state.Recipe.m_resources)
                {
                    if (r?.m_resItem == null)
                    {
                        continue;
                    }
                    string name = r.m_resItem.m_itemData.m_shared.m_name;
                    // GetAmount(1) gives the craft amount, which the GetAmount patch leaves
                    // untouched.
                    int owed = r.GetAmount(1);
                    // An ingredient the player did not hold enough of beforehand is not charged.
                    if (owed > 0 && __state.Had.TryGetValue(name, out var had) && had >= owed)
                    {
                        // had − owed is what should remain, and anything above that is taken.
                        // Example: 3 shards before, 1 owed and still 3 after gives extra 1; with 2
                        // left, extra is 0 and nothing happens.
                        int extra = Count(inv, name) - (had - owed);
                        if (extra > 0)
                        {
                            Take(player, name, extra);
                            Plugin.Log($"Forging {__state.Recipe.m_item.name} had not taken {extra}x {name}: taken now");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Private InventoryGui fields, read to learn which recipe is being crafted and whether an
        /// existing item is being upgraded.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> craftRecipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> craftUpgradeItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        /// <summary>
        /// Sums the stack sizes of all items whose shared m_name matches, giving 0 when there are
        /// none.
        /// </summary>
        private static int Count(Inventory inventory, string name)
        {
            int n = 0;
            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_shared.m_name == name)
                {
                    n += item.m_stack;
                }
            }
            return n;
        }

        private static void Take(Player player, string name, int amount)
        {
            var inventory = player.GetInventory();
            // Iterates over a copy, because RemoveItem changes the inventory during the loop.
            foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (amount <= 0)
                {
                    break;
                }
                if (item.m_shared.m_name != name)
                {
                    continue;
                }
                int take = Mathf.Min(amount, item.m_stack);
                amount -= take;
                // A whole stack is unequipped if needed, then removed; a partial stack just loses
                // take. Example: 5 owed against stacks of 3 and 4 removes the 3-stack and takes 2
                // from the 4-stack.
                if (take >= item.m_stack)
                {
                    if (item.m_equipped)
                    {
                        player.UnequipItem(item, false);
                    }
                    inventory.RemoveItem(item);
                }
                else
                {
                    inventory.RemoveItem(item, take);
                }
            }
        }
    }
}
