// Stands in for the game's character prefabs: plain placeholders for the player and the creatures
// src asks for by name. Each is a ZNetView, a Rigidbody and a CapsuleCollider on the "character"
// layer, a Character (or Humanoid, or Player) with plausible stats, a VisEquipment, and a "Visual"
// child with an Animator over a bone hierarchy named after HumanBodyBones and a "body" renderer.
// The player's "body" has a plain skin of his height. Each also gets a ragdoll prefab
// ("<name>_ragdoll") in its death effects; humanoid creatures get a weapon among their default
// items; a boss sets the game's world key when it falls. The footstep and hit sounds are shared.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds every placeholder prefab in code, parenting each under root and adding it to into, so the
/// list ends up holding sounds, weapons, bodies and ragdolls alike. Make first creates the three
/// shared sounds and the two footstep effects, then the player, then one body per Creatures row.
/// Body in turn calls Prefab, Visual and Hands before adding the Character of the given kind, and
/// builds the matching ragdoll last so the death effect can point at it. Size scales everything:
/// mass is 50 times size cubed, and the capsule is 0.4 and 1.8 times size. A troll at 2.5 thus
/// weighs 781.25 with a 1-wide, 4.5-tall capsule, and its "Troll_groundslam" weapon deals health/10
/// = 60 blunt at a reach of 3.75. A boss key is "defeated_" plus the lowercased name, except
/// "defeated_queen" for the seeker queen.
/// </summary>
internal static class CharacterPrefabs
{
    private static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };

    // Name, humanoid (fights with a weapon), health, faction, boss, size (1 is a man's height).
    private static readonly (string name, bool humanoid, float health, Character.Faction faction, bool boss, float size)[] Creatures =
    {
        ("Troll", true, 600f, Character.Faction.ForestMonsters, false, 2.5f),
        ("Abomination", true, 800f, Character.Faction.ForestMonsters, false, 2.5f),
        ("Greydwarf", true, 40f, Character.Faction.ForestMonsters, false, 0.9f),
        ("Bjorn", true, 700f, Character.Faction.ForestMonsters, false, 1.4f),
        ("Draugr", true, 100f, Character.Faction.Undead, false, 1f),
        ("Charred_Archer", true, 300f, Character.Faction.Undead, false, 1f),
        ("Neck", true, 5f, Character.Faction.AnimalsVeg, false, 0.4f),
        ("Boar", true, 10f, Character.Faction.AnimalsVeg, false, 0.5f),
        ("Wolf", true, 80f, Character.Faction.MountainMonsters, false, 0.7f),
        ("Hatchling", true, 100f, Character.Faction.MountainMonsters, false, 0.8f),
        ("Serpent", true, 800f, Character.Faction.SeaMonsters, false, 1.5f),
        ("Goblin", true, 175f, Character.Faction.PlainsMonsters, false, 1f),
        ("DvergerMage", true, 200f, Character.Faction.Dverger, false, 0.8f),
        ("Deer", false, 10f, Character.Faction.AnimalsVeg, false, 0.9f),
        ("Hare", false, 20f, Character.Faction.AnimalsVeg, false, 0.3f),
        ("Eikthyr", true, 500f, Character.Faction.Boss, true, 1.5f),
        ("Dragon", true, 12500f, Character.Faction.Boss, true, 4f),
        ("GoblinKing", true, 10000f, Character.Faction.Boss, true, 4f),
        ("SeekerQueen", true, 12500f, Character.Faction.Boss, true, 4f)
    };

    internal static void Make(Transform root, List<GameObject> into)
    {
        Material skin = new Material(Shader.Find("Standard")) { name = "creature" };
        GameObject hit = Sound(root, into, "vfx_hit");
        GameObject step = Sound(root, into, "sfx_footstep");
        GameObject splash = Sound(root, into, "sfx_footstep_water");
        List<FootStep.StepEffect> steps = new List<FootStep.StepEffect>
        {
            new FootStep.StepEffect { m_name = "footstep", m_motionType = FootStep.MotionType.Walk | FootStep.MotionType.Jog | FootStep.MotionType.Run, m_material = FootStep.GroundMaterial.Default, m_effectPrefabs = new[] { step } },
            new FootStep.StepEffect { m_name = "footstep_water", m_motionType = FootStep.MotionType.Jog | FootStep.MotionType.Swimming, m_material = FootStep.GroundMaterial.Water, m_effectPrefabs = new[] { splash } }
        };

        GameObject player = Body(root, into, "Player", typeof(Player), 100f, Character.Faction.Players, false, 1f, skin, hit, steps);
        player.AddComponent<Skills>();
        Humanoid human = player.GetComponent<Humanoid>();
        human.m_unarmedWeapon = Weapon(root, into, "PlayerUnarmed", 10f, 1f, hit);
        human.m_unarmedWeapon.m_itemData.m_shared.m_skillType = Skills.SkillType.Unarmed;
        human.m_unarmedWeapon.m_itemData.m_shared.m_attack.m_attackAnimation = "punch";
        human.m_unarmedWeapon.m_itemData.m_shared.m_secondaryAttack.m_attackAnimation = "kick";
        human.m_name = "Human";
        // His skin: a sphere stretched from his feet to his head.
        GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Mesh mesh = sphere.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(sphere);
        mesh.vertices = System.Array.ConvertAll(mesh.vertices, v => new Vector3(v.x * 0.4f, v.y * 1.8f + 0.9f, v.z * 0.4f));
        mesh.RecalculateBounds();
        player.transform.Find("Visual/body").GetComponent<SkinnedMeshRenderer>().sharedMesh = mesh;

        foreach (var c in Creatures)
        {
            GameObject go = Body(root, into, c.name, c.humanoid ? typeof(Humanoid) : typeof(Character), c.health, c.faction, c.boss, c.size, skin, hit, steps);
            Character character = go.GetComponent<Character>();
            character.m_name = "$enemy_" + c.name.ToLowerInvariant();
            if (c.boss)
            {
                character.m_defeatSetGlobalKey = "defeated_" + (c.name == "SeekerQueen" ? "queen" : c.name.ToLowerInvariant());
            }
            go.AddComponent<MonsterAI>();
            go.AddComponent<CharacterDrop>();
            if (character is Humanoid monster)
            {
                // The troll's weapon is its ground slam, whose effects others borrow.
                string weapon = c.name == "Troll" ? "Troll_groundslam" : c.name + "_attack";
                ItemDrop drop = Weapon(root, into, weapon, c.health / 10f, c.size * 1.5f, hit);
                drop.m_itemData.m_shared.m_attack.m_triggerEffect = Effects(hit);
                drop.m_itemData.m_shared.m_attack.m_hitTerrainEffect = Effects(hit);
                monster.m_defaultItems = new[] { drop.gameObject };
            }
        }
    }

    private static GameObject Body(Transform root, List<GameObject> into, string name, System.Type kind, float health, Character.Faction faction, bool boss, float size, Material skin, GameObject hit, List<FootStep.StepEffect> steps)
    {
        GameObject go = Prefab(root, into, name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = 50f * size * size * size;
        body.constraints = RigidbodyConstraints.FreezeRotation;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f * size;
        capsule.height = 1.8f * size;
        capsule.center = new Vector3(0f, 0.9f * size, 0f);
        go.AddComponent<ZSyncAnimation>();
        Transform head = Visual(go.transform, size, skin);
        FootStep foot = go.transform.Find("Visual").gameObject.AddComponent<FootStep>();
        foot.m_effects = steps;
        Hands(go, size);

        Character character = (Character)go.AddComponent(kind);
        character.m_health = health;
        character.m_faction = faction;
        character.m_boss = boss;
        character.m_eye = head;
        character.m_hitEffects = Effects(hit);
        character.m_critHitEffects = Effects(hit);

        GameObject ragdoll = Prefab(root, into, name + "_ragdoll");
        ragdoll.AddComponent<ZNetView>();
        Visual(ragdoll.transform, size, skin);
        Hands(ragdoll, size);
        ragdoll.transform.Find("Visual/Hips").gameObject.AddComponent<Rigidbody>().mass = body.mass;
        ragdoll.AddComponent<Ragdoll>();
        character.m_deathEffects = Effects(ragdoll);
        return go;
    }

    private static GameObject Prefab(Transform root, List<GameObject> into, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(root, false);
        into.Add(go);
        return go;
    }

    // The "Visual": an Animator, a CharacterAnimEvent, LevelEffects, the bones and a "body" renderer.
    private static Transform Visual(Transform owner, float size, Material skin)
    {
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(owner, false);
        visual.transform.localScale = Vector3.one * size;
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        visual.AddComponent<LevelEffects>();
        GameObject body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        body.AddComponent<SkinnedMeshRenderer>().sharedMaterial = skin;

        Transform hips = Bone(visual.transform, "Hips", 0f, 0.95f, 0f);
        Transform upper = Bone(Bone(Bone(hips, "Spine", 0f, 0.1f, 0f), "Chest", 0f, 0.15f, 0f), "UpperChest", 0f, 0.15f, 0f);
        Transform head = Bone(Bone(upper, "Neck", 0f, 0.15f, 0f), "Head", 0f, 0.1f, 0f);
        Bone(head, "Jaw", 0f, -0.03f, 0.08f);
        Bone(head, "LeftEye", -0.03f, 0.07f, 0.09f);
        Bone(head, "RightEye", 0.03f, 0.07f, 0.09f);
        foreach (float side in new[] { -1f, 1f })
        {
            string s = side < 0f ? "Left" : "Right";
            Transform arm = Bone(Bone(upper, s + "Shoulder", side * 0.05f, 0.1f, 0f), s + "UpperArm", side * 0.12f, 0f, 0f);
            Transform hand = Bone(Bone(arm, s + "LowerArm", side * 0.28f, 0f, 0f), s + "Hand", side * 0.25f, 0f, 0f);
            for (int i = 0; i < Fingers.Length; i++)
            {
                Transform f = Bone(hand, s + Fingers[i] + "Proximal", side * 0.06f, 0f, 0.04f - 0.02f * i);
                Bone(Bone(f, s + Fingers[i] + "Intermediate", side * 0.03f, 0f, 0f), s + Fingers[i] + "Distal", side * 0.025f, 0f, 0f);
            }
            Transform foot = Bone(Bone(Bone(hips, s + "UpperLeg", side * 0.1f, -0.05f, 0f), s + "LowerLeg", 0f, -0.42f, 0f), s + "Foot", 0f, -0.42f, 0f);
            Bone(foot, s + "Toes", 0f, -0.05f, 0.12f);
        }
        return head;
    }

    private static Transform Bone(Transform parent, string name, float x, float y, float z)
    {
        Transform bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = new Vector3(x, y, z);
        return bone;
    }

    private static VisEquipment Hands(GameObject go, float size)
    {
        VisEquipment vis = go.AddComponent<VisEquipment>();
        Animator animator = go.GetComponentInChildren<Animator>(true);
        vis.m_leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
        vis.m_rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
        vis.m_backTool = animator.GetBoneTransform(HumanBodyBones.Chest);
        vis.m_backShield = vis.m_backTool;
        return vis;
    }

    // A weapon item: blunt damage, a melee attack of the given reach and a kick-less secondary.
    private static ItemDrop Weapon(Transform root, List<GameObject> into, string name, float damage, float reach, GameObject hit)
    {
        GameObject go = Prefab(root, into, name);
        GameObject attach = new GameObject("attach");
        attach.transform.SetParent(go.transform, false);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        shared.m_skillType = Skills.SkillType.Clubs;
        shared.m_damages = new HitData.DamageTypes { m_blunt = damage };
        shared.m_attackForce = 20f;
        shared.m_blockable = true;
        shared.m_dodgeable = true;
        shared.m_hitEffect = Effects(hit);
        shared.m_attack = new Attack { m_attackAnimation = "attack", m_attackRange = reach, m_attackStamina = 0f };
        shared.m_secondaryAttack = new Attack { m_attackRange = reach, m_attackStamina = 0f };
        drop.m_itemData.m_dropPrefab = go;
        return drop;
    }

    // A short sound: an AudioSource and a ZSFX with one clip of the same name.
    private static GameObject Sound(Transform root, List<GameObject> into, string name)
    {
        GameObject go = Prefab(root, into, name);
        go.AddComponent<AudioSource>();
        go.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(name, 4410, 1, 44100, false) };
        return go;
    }

    private static EffectList Effects(GameObject prefab)
    {
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };
    }
}
