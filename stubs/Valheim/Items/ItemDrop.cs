// Stands in for the game's ItemDrop: an item lying in the world, and its ItemData (one stack: its
// count, quality, durability, crafter, custom data and the drop prefab it came from) with the
// SharedData that every item of that prefab shares (name, type, weight, damage, attacks, blocking,
// effects...). Damage, durability, armor and blocking grow per quality level above the first.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Awake clones the item data, then points m_dropPrefab and m_shared at the ObjectDB prefab whose
/// name matches this object's prefab name, so every instance shares one SharedData with its prefab.
/// DropItem spawns the drop prefab with a clone of the item, and an amount above zero replaces its
/// stack. Interact passes this ItemData to the picker's AddItem, which takes the whole stack or
/// refuses, and destroys the world object only on success, through ZNetScene when one exists. Clone
/// copies every field shallowly except m_customData. Per-quality stats add quality − 1 times the
/// per-level value: with 100 durability and 50 per level, quality 3 gives 200.
/// </summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;

    // An instance takes item data of its own, tied to its prefab: the prefab's drop prefab and
    // shared data, found in ObjectDB by the instance's name.
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        ItemDrop source = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (source != null)
        {
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = source.m_itemData.m_shared;
        }
    }

    // A copy of the item (amount of it) spawned from its drop prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null)
        {
            return null;
        }
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        return drop;
    }

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");

    public string GetHoverName() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");

    public bool UseItem(Humanoid user, ItemData item) => false;

    // Picked up: into the character's inventory, and gone from the world.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null || !character.GetInventory().AddItem(m_itemData))
        {
            return false;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
        return true;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Trinket
        }

        public enum AiTarget
        {
            Enemy,
            FriendHurt,
            Friend
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // The same shared data; custom data of its own.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;

        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon;

        public bool IsEquipable() => m_shared.m_itemType != ItemType.None && m_shared.m_itemType != ItemType.Material
            && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Trophy
            && m_shared.m_itemType != ItemType.Misc;

        private int Levels(int quality) => Mathf.Max(0, quality - 1);

        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Levels(quality) * m_shared.m_durabilityPerLevel;

        public float GetArmor() => m_shared.m_armor + Levels(m_quality) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => m_shared.m_blockPower + Levels(m_quality) * m_shared.m_blockPowerPerLevel;

        public float GetDeflectionForce() => m_shared.m_deflectionForce + Levels(m_quality) * m_shared.m_deflectionForcePerLevel;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality);

        public HitData.DamageTypes GetDamage(int quality)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            HitData.DamageTypes p = m_shared.m_damagesPerLevel;
            float n = Levels(quality);
            d.m_damage += p.m_damage * n;
            d.m_blunt += p.m_blunt * n;
            d.m_slash += p.m_slash * n;
            d.m_pierce += p.m_pierce * n;
            d.m_chop += p.m_chop * n;
            d.m_pickaxe += p.m_pickaxe * n;
            d.m_fire += p.m_fire * n;
            d.m_frost += p.m_frost * n;
            d.m_lightning += p.m_lightning * n;
            d.m_poison += p.m_poison * n;
            d.m_spirit += p.m_spirit * n;
            return d;
        }

        // The item's description and numbers, as its tooltip shows them (still to be localized).
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact)
        {
            StringBuilder text = new StringBuilder(item.m_shared.m_description);
            text.Append("\n$item_weight: ").Append(item.GetWeight(stackOverride).ToString("0.0"));
            if (item.m_shared.m_maxQuality > 1)
            {
                text.Append("\n$item_quality: ").Append(qualityLevel);
            }
            if (item.m_shared.m_useDurability)
            {
                text.Append("\n$item_durability: ").Append(Mathf.CeilToInt(item.m_durability)).Append('/')
                    .Append(Mathf.CeilToInt(item.GetMaxDurability(qualityLevel)));
            }
            if (item.IsWeapon())
            {
                text.Append("\n$inventory_damage: ").Append(item.GetDamage(qualityLevel).GetTotalDamage().ToString("0"));
            }
            return text.ToString();
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            public string m_ammoType = "";
            public AiTarget m_aiTargetType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_fullAdrenalineSE;
            public float m_maxAdrenaline;
            public PieceTable m_buildPieces;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }
    }
}
