// Stands in for the game's Humanoid: a Character with an inventory and items in its hands (shown by
// VisEquipment), attacks made from the current weapon's Attack, and blocking with a shield or weapon.
using UnityEngine;

/// <summary>
/// Awake makes an 8 by 4 inventory and, only on the owning instance, clones each default item's
/// data, adds it and equips it, so creatures start with their weapon in hand. StartAttack clones
/// the weapon's Attack, and CustomFixedUpdate advances it each tick until it reports done; InAttack
/// and IsBlocking read that state. A block counts only for hits whose direction opposes the facing.
/// For 60 damage against power 40, 40 is stopped, 20 stamina is spent and the hit is scaled by
/// 20/60, and a timed-block bonus applies during the first 0.25 s of blocking. EquipItem clears
/// conflicting slots first (a bow frees both hands, a shield drops a two-hander), and
/// SetupVisEquipment mirrors the slots by prefab name. In this stub triggerEquipEffects is ignored,
/// and ConsumeItem only removes one item, giving none of the food or status effect eating gives in
/// the game.
/// </summary>
public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    internal bool m_attackHold;
    protected bool m_blocking;
    private float m_blockTimer = -1f;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_trinketItem;
    private ItemDrop.ItemData m_ammoItem;
    private ItemDrop.ItemData m_hiddenRightItem;
    private ItemDrop.ItemData m_hiddenLeftItem;

    public ItemDrop.ItemData RightItem => m_rightItem;

    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        // The default items go into the inventory and into the hands.
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (m_inventory.AddItem(item))
            {
                EquipItem(item, false);
            }
        }
    }

    protected override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone())
            {
                m_currentAttack = null;
            }
        }
        m_blockTimer = IsBlocking() ? (m_blockTimer < 0f ? 0f : m_blockTimer + dt) : -1f;
    }

    public Inventory GetInventory() => m_inventory;

    public override bool InAttack() => m_currentAttack != null;

    public override bool IsBlocking() => m_blocking && !InAttack() && !IsDead();

    // The right hand's item, else a weapon in the left hand (a bow), else the bare hands.
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null)
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon())
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    private ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    // Starts the current weapon's primary or secondary attack (a copy of it) unless one is running.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering() || InDodge())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || secondaryAttack && string.IsNullOrEmpty(attack.m_attackAnimation))
        {
            return false;
        }
        attack = attack.Clone();
        if (!attack.Start(this, weapon))
        {
            return false;
        }
        m_currentAttack = attack;
        return true;
    }

    // A hit from the front is blocked: its damage is cut by the blocker's power (more for a timed
    // block), and stamina pays for what was stopped.
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null || Vector3.Dot(hit.m_dir, transform.forward) > 0f)
        {
            return false;
        }
        float power = blocker.GetBaseBlockPower();
        if (m_blockTimer >= 0f && m_blockTimer < 0.25f && blocker.m_shared.m_timedBlockBonus > 1f)
        {
            power *= blocker.m_shared.m_timedBlockBonus;
        }
        float total = hit.GetTotalDamage();
        float stopped = Mathf.Min(total, power);
        UseStamina(stopped * 0.5f);
        hit.ApplyModifier(total > 0f ? (total - stopped) / total : 0f);
        if (attacker != null && stopped >= total && attacker.m_staggerWhenBlocked)
        {
            attacker.Stagger(-hit.m_dir);
        }
        return true;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            return true;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                {
                    UnequipItem(m_rightItem, false);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, false);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            default:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    UnequipItem(m_leftItem, false);
                }
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        }
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        }
        SetupVisEquipment();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_trinketItem || item == m_ammoItem);
    }

    // The hand items go onto the back; ShowHandItems takes them back. True when something was hidden.
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null))
        {
            return false;
        }
        ItemDrop.ItemData right = m_rightItem, left = onlyRightHand ? null : m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        if (animation && m_zanim != null)
        {
            m_zanim.SetTrigger("equip_hip");
        }
        SetupVisEquipment();
        return true;
    }

    protected void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = onlyRightHand ? null : m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (!onlyRightHand)
        {
            m_hiddenLeftItem = null;
        }
        EquipItem(right, false);
        EquipItem(left, false);
        if (animation && m_zanim != null && (right != null || left != null))
        {
            m_zanim.SetTrigger("equip_hip");
        }
        SetupVisEquipment();
    }

    // Eats or drinks one of the item.
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || !inventory.ContainsItem(item))
        {
            return false;
        }
        inventory.RemoveItem(item, 1);
        return true;
    }

    // The ragdoll holds what the body held.
    protected override void OnRagdollCreated(Ragdoll ragdoll)
    {
        VisEquipment vis = ragdoll.GetComponent<VisEquipment>();
        if (vis != null)
        {
            vis.SetRightItem(PrefabName(m_rightItem));
            vis.SetLeftItem(PrefabName(m_leftItem));
        }
    }

    protected void SetupVisEquipment()
    {
        if (m_visEquipment == null)
        {
            return;
        }
        m_visEquipment.SetRightItem(PrefabName(m_rightItem));
        m_visEquipment.SetLeftItem(PrefabName(m_leftItem));
        m_visEquipment.SetRightBackItem(PrefabName(m_hiddenRightItem));
        m_visEquipment.SetLeftBackItem(PrefabName(m_hiddenLeftItem));
    }

    private static string PrefabName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
}
