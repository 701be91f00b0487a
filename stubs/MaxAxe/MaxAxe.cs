// Stands in for the Max Axe mod: the throw key (on release), or a StartAttack asked for with
// forceThrowingAttack, throws the local player's one-handed weapon (two-handed ones while
// allow2Handed is on) as the game's Projectile. Where the projectile ends, the weapon drops; in
// mjolnirMode a weapon whose prefab is in returnables then flies back (returningWeapon, at
// returnSpeed, while inReturnableAttack) into the thrower's hand.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace neobotics.ValheimMods;

[BepInPlugin(Guid, "Max Axe", "1.0.0")]
public class MaxAxe : BaseUnityPlugin
{
    public const string Guid = "neobotics.valheim_mod.maxaxe";
    private const float ThrowSpeed = 20f;
    private const float ThrowGravity = 5f;
    private const float BaseReturnSpeed = 15f;
    private const float CatchDistance = 1f;

    public static List<string> returnables = new List<string> { "AxeStone", "AxeFlint", "AxeBronze", "AxeIron", "AxeBlackMetal" };
    public static bool forceThrowingAttack;
    public static GameObject returningWeapon;
    public static bool inReturnableAttack;
    public static float returnSpeed = BaseReturnSpeed;

    internal static readonly List<ThrownWeapon> Flying = new List<ThrownWeapon>();
    private static readonly AccessTools.FieldRef<Humanoid, Attack> currentAttack =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    private static GameObject projectile;
    private static Player thrower;
    private bool armed;

    private void Awake()
    {
        Cfg.Bind(Config);
        new Harmony(Guid).PatchAll(typeof(MaxAxe).Assembly);
    }

    private void Update()
    {
        // A press arms the key; the release throws what the local player holds.
        if (Cfg.throwOneKey.IsKeyPressed())
        {
            armed = true;
        }
        if (Cfg.throwOneKey.IsKeyReleased())
        {
            Player player = Player.m_localPlayer;
            if (armed && player != null && Throwable(player.RightItem))
            {
                forceThrowingAttack = true;
                player.StartAttack(null, true);
            }
            armed = false;
        }
        Land();
        FlyBack(Time.deltaTime);
    }

    // The weapon in hand leaves it as the projectile of an attack of its own.
    private static bool Throw(Player player)
    {
        ItemDrop.ItemData weapon = player.RightItem;
        if (player.InAttack() || !Throwable(weapon))
        {
            return false;
        }
        Attack attack = new Attack
        {
            m_attackAnimation = "throw",
            m_attackProjectile = Projectile(weapon),
            m_projectileVel = ThrowSpeed,
        };
        returnSpeed = BaseReturnSpeed;
        if (!attack.Start(player, weapon))
        {
            return false;
        }
        currentAttack(player) = attack;
        inReturnableAttack = Cfg.mjolnirMode.Value && returnables.Contains(weapon.m_dropPrefab.name);
        thrower = player;
        player.UnequipItem(weapon);
        player.GetInventory().RemoveItem(weapon);
        return true;
    }

    private static bool Throwable(ItemDrop.ItemData weapon)
    {
        if (weapon == null || weapon.m_dropPrefab == null)
        {
            return false;
        }
        ItemDrop.ItemData.ItemType type = weapon.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.OneHandedWeapon
            || (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon && Cfg.allow2Handed.Value);
    }

    // The projectile prefab (kept under an inactive root so it doesn't run), carrying this weapon.
    private static GameObject Projectile(ItemDrop.ItemData weapon)
    {
        if (projectile == null)
        {
            GameObject root = new GameObject("_MaxAxePrefabs");
            root.SetActive(false);
            projectile = new GameObject("maxaxe_thrown");
            projectile.transform.SetParent(root.transform, false);
            projectile.AddComponent<Projectile>().m_gravity = ThrowGravity;
            projectile.AddComponent<ThrownWeapon>();
        }
        projectile.GetComponent<ThrownWeapon>().item = weapon;
        return projectile;
    }

    // A thrown weapon whose projectile is gone drops where it ended, and starts back if returnable.
    private static void Land()
    {
        for (int i = Flying.Count - 1; i >= 0; i--)
        {
            ThrownWeapon flight = Flying[i];
            if (flight != null)
            {
                continue;
            }
            Flying.RemoveAt(i);
            ItemDrop drop = ItemDrop.DropItem(flight.item, 0, flight.lastPosition + Vector3.up * 0.2f, Quaternion.identity);
            if (drop != null && inReturnableAttack)
            {
                returningWeapon = drop.gameObject;
                Rigidbody body = drop.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.isKinematic = true;
                }
            }
        }
    }

    // The returning weapon moves to the thrower and, once there, is back in his inventory and hand.
    private static void FlyBack(float dt)
    {
        if (returningWeapon == null || !inReturnableAttack)
        {
            return;
        }
        if (thrower == null || thrower.IsDead())
        {
            returningWeapon = null;
            inReturnableAttack = false;
            return;
        }
        Transform weapon = returningWeapon.transform;
        Vector3 hand = thrower.GetCenterPoint();
        weapon.position = Vector3.MoveTowards(weapon.position, hand, returnSpeed * dt);
        if (Vector3.Distance(weapon.position, hand) > CatchDistance)
        {
            return;
        }
        ItemDrop drop = returningWeapon.GetComponent<ItemDrop>();
        returningWeapon = null;
        inReturnableAttack = false;
        if (thrower.GetInventory().AddItem(drop.m_itemData))
        {
            thrower.EquipItem(drop.m_itemData);
            ZNetScene.instance.Destroy(drop.gameObject);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Humanoid_StartAttack_Patch
    {
        // A forced throw replaces the attack; with nothing throwable the attack goes on as it was.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (!forceThrowingAttack || __instance != Player.m_localPlayer)
            {
                return true;
            }
            forceThrowingAttack = false;
            if (!Throw((Player)__instance))
            {
                return true;
            }
            __result = true;
            return false;
        }

        // A forced throw that an earlier prefix stopped is not kept for the next attack.
        private static void Postfix() => forceThrowingAttack = false;
    }
}

// A weapon flying as a projectile: where it was when the projectile went, so it lands there.
internal class ThrownWeapon : MonoBehaviour
{
    internal ItemDrop.ItemData item;
    internal Vector3 lastPosition;

    private void Awake() => MaxAxe.Flying.Add(this);

    private void OnDestroy() => lastPosition = transform.position;
}
