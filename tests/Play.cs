using LoreAccurateDemigods.Example;
using UnityEngine;

namespace LoreAccurateDemigods.Tests
{
    // What a player does at the keyboard, and what the world hands him, for the tests.
    internal static class Play
    {
        public static void Frames(int n) => EngineLoop.RunFrames(n);

        public static void Seconds(float seconds) => EngineLoop.RunFrames(Mathf.CeilToInt(seconds / Time.captureDeltaTime));

        /// <summary>Holds a key (or mouse button as KeyCode.Mouse0..) for some frames, then lets go.</summary>
        public static void Tap(KeyCode key, int heldFrames = 1)
        {
            Input.SetKey(key, true);
            EngineLoop.RunFrames(heldFrames);
            Input.SetKey(key, false);
            EngineLoop.RunFrame();
        }

        public static void Hold(KeyCode key, float seconds)
        {
            Input.SetKey(key, true);
            Seconds(seconds);
            Input.SetKey(key, false);
            EngineLoop.RunFrame();
        }

        /// <summary>Puts one of the named item into the player's inventory, equipped when asked.</summary>
        public static ItemDrop.ItemData Give(Player player, string prefab, bool equip = true)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            player.GetInventory().AddItem(item);
            if (equip)
            {
                player.EquipItem(item);
            }
            return item;
        }

        /// <summary>Spawns a character of the game's prefab at a point.</summary>
        public static Character Spawn(string prefab, Vector3 at)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
        }

        public static Player Start(string god) => Host.StartWorld(god);
    }
}
