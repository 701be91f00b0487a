// Stands in for the game's own prefabs: plain placeholders of the vanilla prefabs the plug-in
// clones or looks up by name, each with the components it reads. Items (with plausible shared
// data: type, weight, damage, blocking, attacks, a blank icon), pieces and crafting stations, trees
// and logs, bushes, ice, effects and sounds, and the characters of CharacterPrefabs. Built once,
// and again after the engine has been reset, under the inactive "_VanillaPrefabs" root, so they
// don't run, as prefabs in Unity don't. Looks are boxes of one shared cube mesh.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

internal static class VanillaPrefabs
{
    private static GameObject s_root;
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();
    private static readonly List<StatusEffect> s_effects = new List<StatusEffect>();
    private static readonly Dictionary<string, ItemDrop> s_items = new Dictionary<string, ItemDrop>();
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();
    // Recipes wait for their stations, which are made with the pieces.
    private static readonly List<(Recipe recipe, string station)> s_stations = new List<(Recipe, string)>();
    private static Mesh s_cube;
    private static Sprite s_icon;

    internal static List<GameObject> Prefabs
    {
        get
        {
            Build();
            return s_prefabs;
        }
    }

    internal static List<Recipe> Recipes
    {
        get
        {
            Build();
            return s_recipes;
        }
    }

    internal static List<StatusEffect> StatusEffects
    {
        get
        {
            Build();
            return s_effects;
        }
    }

    private static void Build()
    {
        if (s_root != null)
        {
            return;
        }
        s_prefabs.Clear();
        s_recipes.Clear();
        s_effects.Clear();
        s_items.Clear();
        s_materials.Clear();
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        // Prefabs are assets: a new scene keeps them.
        Object.DontDestroyOnLoad(s_root);
        s_cube = Cube();
        s_icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        Effects();
        Items();
        Pieces();
        Trees();
        Scenery();
        CharacterPrefabs.Make(s_root.transform, s_prefabs);
    }

    // ---------------------------------------------------------------- parts

    private static GameObject Prefab(string name, string layer)
    {
        GameObject go = new GameObject(name);
        go.layer = LayerMask.NameToLayer(layer);
        go.transform.SetParent(s_root.transform, false);
        s_prefabs.Add(go);
        return go;
    }

    private static GameObject Child(Transform parent, string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        return go;
    }

    // A visible box: the shared unit cube, scaled to size.
    private static Renderer Box(Transform parent, string name, Vector3 center, Vector3 size, string material,
        string shader = "Standard")
    {
        GameObject go = Child(parent, name, center);
        go.transform.localScale = size;
        go.AddComponent<MeshFilter>().sharedMesh = s_cube;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        if (!s_materials.TryGetValue(material, out Material shared))
        {
            s_materials[material] = shared = new Material(Shader.Find(shader)) { name = material };
        }
        renderer.sharedMaterial = shared;
        return renderer;
    }

    private static void Lods(GameObject go)
    {
        go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.05f, go.GetComponentsInChildren<Renderer>(true)) });
    }

    private static BoxCollider Solid(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return box;
    }

    private static Mesh Cube()
    {
        Mesh mesh = new Mesh { name = "cube" };
        Vector3[] v = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
        }
        mesh.vertices = v;
        mesh.triangles = new[]
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    // ---------------------------------------------------------------- effects

    private static void Effects()
    {
        foreach (string name in new[] { "sfx_tree_fall", "sfx_neck_attack", "sfx_blob_hit", "sfx_club_hit",
                     "sfx_unarmed_hit", "sfx_sledge_iron_hit" })
        {
            GameObject go = Prefab(name, "Default");
            // Clips made by AudioClip.Create without sample data are silent, each a tenth of a
            // second of mono sound at 44100 Hz (4410 samples). These sound prefabs therefore play
            // nothing audible, unlike the game's, which play recorded sounds.
            AudioClip[] clips = { AudioClip.Create(name + "_1", 4410, 1, 44100, false), AudioClip.Create(name + "_2", 4410, 1, 44100, false) };
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clips[0];
            go.AddComponent<ZSFX>().m_audioClips = clips;
        }
        foreach (string name in new[] { "vfx_sledge_iron_hit", "fx_goblinking_nova" })
        {
            // A ParticleSystem added this way keeps Unity's default settings, so these effect
            // prefabs emit plain default particles rather than the game's own visual effects.
            Prefab(name, "Default").AddComponent<ParticleSystem>();
        }
    }

    private static EffectList Fx(string prefab)
    {
        GameObject go = s_prefabs.Find(p => p.name == prefab);
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = go } } };
    }

    // ---------------------------------------------------------------- items

    private static ItemDrop.ItemData.SharedData Item(string name, ItemType type, float weight, int maxStack, Vector3 size,
        string material, string shader = "Standard")
    {
        GameObject go = Prefab(name, "item");
        // The ZNetView first, so an instance's ZDO exists when ItemDrop wakes.
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        Solid(go, Vector3.zero, size);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        Box(Child(go.transform, "attach", Vector3.zero).transform, "model", Vector3.zero, size, material, shader);
        s_items[name] = drop;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_weight = weight;
        shared.m_maxStackSize = maxStack;
        shared.m_icons = new[] { s_icon };
        return shared;
    }

    private static ItemDrop.ItemData.SharedData Weapon(string name, ItemType type, Skills.SkillType skill, float weight,
        HitData.DamageTypes damages, HitData.DamageTypes perLevel, Attack attack, Attack secondary, Vector3 size)
    {
        ItemDrop.ItemData.SharedData shared = Item(name, type, weight, 1, size, "metal");
        shared.m_skillType = skill;
        shared.m_damages = damages;
        shared.m_damagesPerLevel = perLevel;
        shared.m_attack = attack;
        shared.m_secondaryAttack = secondary;
        shared.m_maxQuality = 4;
        shared.m_useDurability = true;
        shared.m_maxDurability = 200f;
        shared.m_blockPower = 10f;
        shared.m_deflectionForce = 20f;
        shared.m_blockable = true;
        shared.m_dodgeable = true;
        return shared;
    }

    private static Attack Swing(string animation, int chainLevels, GameObject projectile = null, float velocity = 0f)
    {
        return new Attack
        {
            m_attackAnimation = animation,
            m_attackChainLevels = chainLevels,
            m_attackProjectile = projectile,
            m_projectileVel = velocity
        };
    }

    private static void Shield(string name, float weight, float block, float deflection)
    {
        ItemDrop.ItemData.SharedData shared = Item(name, ItemType.Shield, weight, 1, new Vector3(0.8f, 1f, 0.1f), "wood");
        shared.m_blockPower = block;
        shared.m_blockPowerPerLevel = 5f;
        shared.m_deflectionForce = deflection;
        shared.m_deflectionForcePerLevel = 5f;
        shared.m_timedBlockBonus = 1.5f;
        shared.m_maxQuality = 4;
        shared.m_useDurability = true;
        shared.m_maxDurability = 200f;
    }

    private static GameObject Shot(string name)
    {
        GameObject go = Prefab(name, "Default");
        go.AddComponent<ZNetView>();
        go.AddComponent<Projectile>();
        Box(go.transform, "model", Vector3.zero, new Vector3(0.05f, 0.05f, 0.6f), "wood");
        return go;
    }

    private static void Items()
    {
        foreach (string name in new[] { "Wood", "FineWood", "RoundLog", "YggdrasilWood", "Stone", "Flint", "Iron", "Silver",
                     "Copper", "Tin", "Bronze", "BlackMetal", "Carapace", "Thunderstone", "Thistle" })
        {
            // Every material in this list gets weight 1 and a stack size of 50. This is one shared
            // placeholder, whereas in the game these figures differ from item to item.
            Item(name, ItemType.Material, 1f, 50, new Vector3(0.3f, 0.3f, 0.3f), "resource");
        }
        Item("SilverOre", ItemType.Material, 10f, 30, new Vector3(0.4f, 0.4f, 0.4f), "ore");
        Item("TrophyDragonQueen", ItemType.Trophy, 2f, 20, new Vector3(0.5f, 0.5f, 0.5f), "trophy");
        Item("TrophySeekerQueen", ItemType.Trophy, 2f, 20, new Vector3(0.5f, 0.5f, 0.5f), "trophy");

        ItemDrop.ItemData.SharedData mace = Weapon("MaceSilver", ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 2.5f,
            new HitData.DamageTypes { m_blunt = 75f, m_spirit = 20f }, new HitData.DamageTypes { m_blunt = 6f },
            Swing("swing_axe", 3), Swing("mace_secondary", 0), new Vector3(0.15f, 0.15f, 1f));
        Box(s_items["MaceSilver"].transform.Find("attach"), "effects", new Vector3(0f, 0f, 0.45f), Vector3.one * 0.2f, "frost_glow")
            .gameObject.AddComponent<Light>();
        Weapon("SledgeIron", ItemType.TwoHandedWeapon, Skills.SkillType.Clubs, 20f,
            new HitData.DamageTypes { m_blunt = 35f, m_pickaxe = 20f }, new HitData.DamageTypes { m_blunt = 6f },
            Swing("swing_sledge", 0), Swing("swing_sledge", 0), new Vector3(0.3f, 0.3f, 1.6f));
        Weapon("StaffIceShards", ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, 2f,
            new HitData.DamageTypes { m_frost = 20f, m_pierce = 10f }, new HitData.DamageTypes { m_frost = 2f },
            Swing("staff_rapidfire", 0, Shot("staff_iceshard_projectile"), 40f), Swing("staff_rapidfire", 0),
            new Vector3(0.1f, 0.1f, 1.8f));
        GameObject staffFx = Child(s_items["StaffIceShards"].transform.Find("attach"), "effects", new Vector3(0f, 0f, 0.9f));
        staffFx.AddComponent<ParticleSystem>();
        staffFx.AddComponent<Light>();
        Weapon("KnifeFlint", ItemType.OneHandedWeapon, Skills.SkillType.Knives, 0.5f,
            new HitData.DamageTypes { m_slash = 10f, m_pierce = 10f }, new HitData.DamageTypes { m_slash = 3f, m_pierce = 3f },
            Swing("knife_stab", 3), Swing("knife_secondary", 0), new Vector3(0.05f, 0.05f, 0.4f));
        ItemDrop.ItemData.SharedData bow = Weapon("Bow", ItemType.Bow, Skills.SkillType.Bows, 1f,
            new HitData.DamageTypes { m_pierce = 22f }, new HitData.DamageTypes { m_pierce = 4f },
            Swing("bow_fire", 0, null, 60f), new Attack(), new Vector3(0.1f, 1.2f, 0.1f));
        bow.m_attack.m_bowDraw = true;
        bow.m_ammoType = "$ammo_arrows";
        ItemDrop.ItemData.SharedData arrow = Item("ArrowWood", ItemType.Ammo, 0.1f, 100, new Vector3(0.05f, 0.05f, 0.6f), "wood");
        arrow.m_ammoType = "$ammo_arrows";
        arrow.m_damages = new HitData.DamageTypes { m_pierce = 22f };
        arrow.m_attack = Swing("", 0, Shot("bow_projectile"), 0f);
        ItemDrop.ItemData.SharedData torch = Weapon("Torch", ItemType.Torch, Skills.SkillType.Clubs, 1f,
            new HitData.DamageTypes { m_blunt = 4f, m_fire = 15f }, default, Swing("swing_axe", 0), Swing("swing_axe", 0),
            new Vector3(0.1f, 0.1f, 0.7f));
        torch.m_maxQuality = 1;

        Shield("ShieldWood", 4f, 10f, 20f);
        Shield("ShieldBlackmetal", 6f, 90f, 50f);
        Shield("ShieldCarapace", 4f, 110f, 60f);

        Item("HelmetLeather", ItemType.Helmet, 1f, 1, new Vector3(0.3f, 0.3f, 0.3f), "leather", "Custom/Creature").m_armor = 2f;
        Item("ArmorLeatherChest", ItemType.Chest, 5f, 1, new Vector3(0.5f, 0.6f, 0.3f), "leather", "Custom/Creature").m_armor = 2f;
        Item("CapeDeerHide", ItemType.Shoulder, 1f, 1, new Vector3(0.6f, 0.8f, 0.05f), "leather", "Custom/Creature").m_armor = 1f;
        ItemDrop.ItemData.SharedData belt = Item("BeltStrength", ItemType.Utility, 1f, 1, new Vector3(0.4f, 0.1f, 0.4f), "leather");
        // The belt's equip effect is a bare StatusEffect with nothing set but its name. It is not
        // the game's effect that raises carry weight.
        belt.m_equipStatusEffect = new StatusEffect { name = "BeltStrength" };
        s_effects.Add(belt.m_equipStatusEffect);
        Item("Hammer", ItemType.Tool, 2f, 1, new Vector3(0.1f, 0.1f, 0.6f), "wood");
        Item("Hoe", ItemType.Tool, 2f, 1, new Vector3(0.1f, 0.1f, 0.9f), "wood");

        AddRecipe("Hammer", null, ("Wood", 3, 1), ("Stone", 2, 1));
        AddRecipe("MaceSilver", "forge", ("Wood", 2, 1), ("Silver", 20, 10), ("Iron", 5, 2));
        AddRecipe("SledgeIron", "forge", ("Wood", 4, 1), ("Iron", 30, 15));
    }

    private static Piece.Requirement[] Cost((string item, int amount, int perLevel)[] resources)
    {
        return System.Array.ConvertAll(resources, r => new Piece.Requirement
        {
            m_resItem = s_items[r.item],
            m_amount = r.amount,
            m_amountPerLevel = r.perLevel
        });
    }

    private static void AddRecipe(string item, string station, params (string item, int amount, int perLevel)[] resources)
    {
        Recipe recipe = new Recipe { name = "Recipe_" + item, m_item = s_items[item], m_resources = Cost(resources) };
        s_recipes.Add(recipe);
        s_stations.Add((recipe, station));
    }

    // ---------------------------------------------------------------- pieces

    private static GameObject Building(string name, Piece.PieceCategory category, Vector3 size, string material,
        params (string item, int amount, int perLevel)[] resources)
    {
        GameObject go = Prefab(name, "piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$" + name;
        piece.m_description = "$" + name + "_description";
        piece.m_icon = s_icon;
        piece.m_category = category;
        piece.m_resources = Cost(resources);
        GameObject model = Child(go.transform, "new", Vector3.zero);
        Box(model.transform, "model", new Vector3(0f, size.y / 2f, 0f), size, material);
        go.AddComponent<WearNTear>().m_new = model;
        Solid(go, new Vector3(0f, size.y / 2f, 0f), size);
        return go;
    }

    private static void Pieces()
    {
        foreach (string name in new[] { "piece_workbench", "forge", "blackforge" })
        {
            Building(name, Piece.PieceCategory.Crafting, new Vector3(2f, 1f, 1f), "wood", ("Wood", 10, 0))
                .AddComponent<CraftingStation>().m_name = "$piece_" + name.Replace("piece_", "");
        }
        foreach (string name in new[] { "piece_chair", "piece_chair02", "piece_chair03", "piece_throne01", "piece_throne02" })
        {
            bool throne = name.StartsWith("piece_throne");
            GameObject go = Building(name, Piece.PieceCategory.Furniture, new Vector3(1f, 0.5f, 1f), "wood",
                ("Wood", throne ? 20 : 4, 0));
            Box(go.transform.Find("new"), "back", new Vector3(0f, throne ? 1.4f : 1f, 0.45f), new Vector3(1f, throne ? 1.8f : 1f, 0.1f), "wood");
            Chair chair = go.AddComponent<Chair>();
            chair.m_name = "$" + name;
            chair.m_attachPoint = Child(go.transform, "attachpoint", new Vector3(0f, 0.5f, 0f)).transform;
            Lods(go);
        }
        Lods(Building("woodwall", Piece.PieceCategory.Building, new Vector3(2f, 2f, 0.2f), "wood", ("Wood", 2, 0)));

        GameObject cart = Building("Cart", Piece.PieceCategory.Misc, new Vector3(1.6f, 0.6f, 2f), "wood", ("Wood", 20, 0), ("Bronze", 10, 0));
        cart.AddComponent<Rigidbody>().mass = 50f;
        cart.AddComponent<Vagon>();
        Container load = cart.AddComponent<Container>();
        load.m_name = "$piece_cart";
        load.m_width = 6;
        load.m_height = 3;
        cart.AddComponent<AudioSource>();
        foreach (float side in new[] { -1f, 1f })
        {
            Box(cart.transform.Find("new"), side < 0f ? "wheel_l" : "wheel_r", new Vector3(0.9f * side, 0.4f, 0f), new Vector3(0.1f, 0.8f, 0.8f), "wood");
        }
        Lods(cart);

        GameObject incinerator = Building("incinerator", Piece.PieceCategory.Crafting, new Vector3(2f, 3f, 2f), "stone", ("Stone", 20, 0));
        GameObject strike = Child(incinerator.transform, "lightning_aoe", Vector3.zero);
        strike.AddComponent<ZNetView>();
        strike.AddComponent<Aoe>();
        strike.AddComponent<ParticleSystem>();
        strike.AddComponent<Light>();
        incinerator.AddComponent<Incinerator>().m_lightingAOEs = strike;

        GameObject hive = Building("Beehive", Piece.PieceCategory.Misc, new Vector3(0.8f, 1f, 0.8f), "wood", ("FineWood", 10, 0));
        GameObject bees = Child(hive.transform, "bees", new Vector3(0f, 1f, 0f));
        bees.AddComponent<ParticleSystem>();
        bees.SetActive(false);
        hive.AddComponent<Beehive>().m_beeEffect = bees;

        // The hammer builds every piece above.
        PieceTable table = Child(s_root.transform, "_HammerPieceTable", Vector3.zero).AddComponent<PieceTable>();
        table.m_pieces.AddRange(s_prefabs.FindAll(p => p.GetComponent<Piece>() != null));
        s_items["Hammer"].m_itemData.m_shared.m_buildPieces = table;

        foreach ((Recipe recipe, string station) in s_stations)
        {
            recipe.m_craftingStation = station != null ? s_prefabs.Find(p => p.name == station).GetComponent<CraftingStation>() : null;
        }
        s_stations.Clear();
    }

    // ---------------------------------------------------------------- trees and logs

    private static GameObject Log(string name, float length, GameObject subLog)
    {
        GameObject go = Prefab(name, "Default");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().mass = 100f;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.direction = 2;
        capsule.radius = 0.4f;
        capsule.height = length;
        Box(go.transform, "log", Vector3.zero, new Vector3(0.8f, 0.8f, length), "bark");
        TreeLog log = go.AddComponent<TreeLog>();
        log.m_subLogPrefab = subLog;
        log.m_destroyedEffect = Fx("sfx_tree_fall");
        return go;
    }

    private static void Tree(string name, float height, GameObject log, string leaves, float health)
    {
        GameObject go = Prefab(name, "static_solid");
        go.AddComponent<ZNetView>().m_persistent = true;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, height / 2f, 0f);
        capsule.radius = 0.4f;
        capsule.height = height;
        Box(go.transform, "trunk", new Vector3(0f, height / 2f, 0f), new Vector3(0.8f, height, 0.8f), "bark");
        Box(go.transform, "crown", new Vector3(0f, height, 0f), new Vector3(4f, 4f, 4f), leaves);
        Lods(go);
        TreeBase tree = go.AddComponent<TreeBase>();
        tree.m_health = health;
        tree.m_logPrefab = log;
        tree.m_destroyedEffect = Fx("sfx_tree_fall");
    }

    private static void Trees()
    {
        GameObject fir = Log("FirTree_log", 8f, Log("FirTree_log_half", 4f, null));
        GameObject pine = Log("PineTree_log", 10f, Log("PineTree_log_half", 5f, null));
        Tree("FirTree", 12f, fir, "fir_leaves", 100f);
        Tree("Pinetree_01", 14f, pine, "pine_leaves", 120f);
        Tree("Beech1", 12f, Log("Beech_log", 8f, null), "beech_leaves", 100f);
        Tree("Beech_small1", 5f, null, "beech_leaves", 40f);
        Tree("Beech_small2", 6f, null, "beech_leaves", 40f);
        Tree("Oak1", 14f, Log("Oak_log", 10f, null), "oak_leaves", 400f);
        Tree("SwampTree1", 10f, null, "swamp_leaves", 200f);
    }

    // ---------------------------------------------------------------- bushes and ice

    private static void Scenery()
    {
        foreach (string name in new[] { "Bush01", "Bush01_heath", "Bush02_en", "shrub_2", "shrub_2_heath" })
        {
            GameObject bush = Prefab(name, "Default");
            bush.AddComponent<ZNetView>();
            Box(bush.transform, "bush", new Vector3(0f, 0.5f, 0f), new Vector3(1.5f, 1f, 1.5f), "bush_leaves");
        }

        GameObject rock = Prefab("ice_rock1", "static_solid");
        Box(rock.transform, "ice", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 2f), "ice");
        Solid(rock, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 2f));

        GameObject floe = Prefab("ice1", "Default");
        floe.AddComponent<ZNetView>();
        floe.AddComponent<Rigidbody>().mass = 200f;
        floe.AddComponent<Floating>();
        Box(floe.transform, "ice", Vector3.zero, new Vector3(3f, 0.6f, 3f), "ice");
        Solid(floe, Vector3.zero, new Vector3(3f, 0.6f, 3f));

        GameObject spike = Prefab("caverock_ice_stalagmite", "static_solid");
        spike.AddComponent<ZNetView>();
        Box(spike.transform, "ice", new Vector3(0f, 2f, 0f), new Vector3(1f, 4f, 1f), "ice");
        Solid(spike, new Vector3(0f, 2f, 0f), new Vector3(1f, 4f, 1f));

        // Broken ice: loose pieces.
        foreach (string name in new[] { "ice_rock1_frac", "caverock_ice_stalagmite_destruction" })
        {
            GameObject pieces = Prefab(name, "Default");
            pieces.AddComponent<ZNetView>();
            for (int i = 0; i < 3; i++)
            {
                GameObject shard = Box(pieces.transform, "shard" + i, new Vector3(i - 1f, 0.3f, 0f), Vector3.one * 0.6f, "ice").gameObject;
                shard.AddComponent<Rigidbody>();
                Solid(shard, Vector3.zero, Vector3.one);
            }
        }
    }
}
