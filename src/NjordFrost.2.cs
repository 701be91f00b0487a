/*
 * Manages a frost-sphere ability whose spheres are networked prefabs tracked per player in
 * string-valued custom data. Init hooks Register so the prefab exists once vanilla prefabs are
 * ready. Cast spawns a sphere, Restore re-raises an existing one, and both hand it to Replace,
 * which keeps one active sphere id and moves the previous one into a cracking list. BreakAll sends
 * every tracked sphere a short countdown. When a sphere's ZDO isn't loaded, Later queues the
 * countdown under a pending key, and CheckPending applies it once that sphere is seen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using NorseDemigods;

namespace LoreAccurateDemigods
{
    internal static class NjordFrost
    {
        public const string PrefabName = "opt_frost_sphere";
        public const float Cooldown = 30f;
        private const float HastenLeft = 5f;
        private const float BreakLeft = 0.4f;

        private const string ActiveKey = "opt_frost_active";
        private const string PendingKey = "opt_frost_pending";
        private const string CrackingKey = "opt_frost_cracking";

        private static bool registered;
        private static float readyAt;
        /// <summary>
        /// A single static readyAt is shared by every caller, and the value is clamped so it never
        /// goes below zero.
        /// </summary>
        public static float CooldownLeft => Mathf.Max(0f, readyAt - Time.time);

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            // Register runs from an event, so this flag keeps a second firing from creating the
            // prefab again.
            if (registered)
                return;
            registered = true;

            GameObject sphere = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            UnityEngine.Object.DestroyImmediate(sphere.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(sphere.GetComponent<MeshFilter>());
            sphere.layer = LayerMask.NameToLayer("piece_nonsolid");
            sphere.transform.localScale = Vector3.one;
            BoxCollider collider = sphere.GetComponent<BoxCollider>();
            // The 3×3×3 trigger box is lifted 1.2 units so it sits around a standing player rather
            // than half underground.
            collider.size = new Vector3(3f, 3f, 3f);
            collider.isTrigger = true;
            collider.center = Vector3.up * 1.2f;
            // The sphere is persistent so its ZDO, and the ids stored for it, stay valid across
            // saves.
            sphere.GetComponent<ZNetView>().m_persistent = true;
            sphere.AddComponent<FrostSphere>();
            PrefabManager.Instance.AddPrefab(sphere);
        }

        /// <summary>
        /// Ids are stored as "UserID:ID", for example "123:45", which Parse below splits back into
        /// a ZDOID.
        /// </summary>
        private static string Text(ZDOID id) => id.UserID + ":" + id.ID;

        private static bool Parse(string text, out ZDOID id)
        {
            id = ZDOID.None;
            string[] parts = text?.Split(':');
            if (parts == null || parts.Length != 2 ||
                !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint num))
                return false;
            id = new ZDOID(user, num);
            return true;
        }

        private static bool Ready(Player player)
        {
            if (Time.time < readyAt)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("lad_cd_frost", Mathf.CeilToInt(readyAt - Time.time)));
                return false;
            }
            return true;
        }

        public static void Cast(Player player)
        {
            if (!Ready(player))
                return;
            GameObject prefab = ZNetScene.instance?.GetPrefab(PrefabName);
            if (prefab == null)
                return;
            // The cooldown starts only after the prefab lookup succeeds, so a missing prefab costs
            // nothing.
            readyAt = Time.time + Cooldown;

            NjordCane.Pound(player);
            Vector3 flat = player.transform.forward;
            // Zeroing y keeps the spawn point level when the player looks up or down; the sphere
            // lands 2 units ahead.
            flat.y = 0f;
            Vector3 position = player.transform.position + flat.normalized * 2f;
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            FrostSphere sphere = spawned.GetComponent<FrostSphere>();
            sphere.Raise();
            Replace(player, sphere);

            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaveExplosion, position);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_frost_sea_back"));
        }

        public static void Restore(Player player, FrostSphere sphere)
        {
            if (!Ready(player))
                return;
            readyAt = Time.time + Cooldown;

            NjordCane.Pound(player);
            // The sphere leaves the cracking list before Replace so it becomes the active id
            // instead of staying tracked as cracking.
            Forget(player, Text(sphere.Id));
            sphere.Raise();
            Replace(player, sphere);

            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaveExplosion, sphere.transform.position);
        }

        private static void Replace(Player player, FrostSphere sphere)
        {
            List<string> cracking = Cracking(player);
            // If other spheres are already cracking, each is given 5 seconds again, and the old
            // active sphere gets 5 too; otherwise the old one gets -1, which Later stores without
            // an "@" suffix.
            bool crack = cracking.Count > 0;
            foreach (string text in cracking)
                Later(player, text, 5f);
            if (player.m_customData.TryGetValue(ActiveKey, out string old) && old != Text(sphere.Id))
            {
                Later(player, old, crack ? 5f : -1f);
                cracking.Add(old);
            }
            player.m_customData[ActiveKey] = Text(sphere.Id);
            SetCracking(player, cracking);
        }

        public static void BreakAll(Player player)
        {
            // Cracking ids and the active id are gathered together, and every one gets BreakLeft
            // (0.4 s).
            List<string> list = Cracking(player);
            if (player.m_customData.TryGetValue(ActiveKey, out string active))
            {
                list.Add(active);
                player.m_customData.Remove(ActiveKey);
            }
            // With nothing tracked, the player sees a message and no pound is played.
            if (list.Count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_frost_none"));
                return;
            }
            foreach (string text in list)
                Later(player, text, BreakLeft);
            SetCracking(player, list);

            NjordCane.Pound(player);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_frost_broken"));
        }

        private static void Later(Player player, string text, float seconds)
        {
            if (!Parse(text, out ZDOID id))
                return;
            // A loaded ZDO is updated at once. Otherwise the call is queued so it can run when the
            // sphere appears.
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null)
            {
                FrostSphere.Hasten(zdo, seconds);
                return;
            }
            string entry = seconds < 0f ? text : text + "@" + seconds.ToString(CultureInfo.InvariantCulture);
            List<string> pending = List(player, PendingKey);
            // Matching on text + "@" stops "12:3" from removing "12:34@5"; any older entry for the
            // same id is replaced.
            pending.RemoveAll(e => e == text || e.StartsWith(text + "@"));
            pending.Add(entry);
            player.m_customData[PendingKey] = string.Join(";", pending);
        }

        private static List<string> Cracking(Player player)
        {
            List<string> list = List(player, CrackingKey);
            // Entries that don't parse are dropped, and so are loaded spheres that are no longer
            // cracking. Ids whose ZDO isn't loaded are kept.
            list.RemoveAll(text =>
            {
                if (!Parse(text, out ZDOID id))
                    return true;
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                return zdo != null && !FrostSphere.IsCracking(zdo);
            });
            return list;
        }

        private static void SetCracking(Player player, List<string> list)
        {
            // The HashSet removes duplicate ids before they are joined with ';'.
            player.m_customData[CrackingKey] = string.Join(";", new HashSet<string>(list));
        }

        private static void Forget(Player player, string text)
        {
            List<string> list = List(player, CrackingKey);
            if (list.Remove(text))
                SetCracking(player, list);
        }

        private static List<string> List(Player player, string key)
        {
            List<string> list = new List<string>();
            // Empty segments, such as those from a trailing ';', are skipped.
            if (player.m_customData.TryGetValue(key, out string text) && !string.IsNullOrEmpty(text))
                foreach (string id in text.Split(';'))
                {
                    if (id.Length > 0)
                        list.Add(id);
                }
            return list;
        }

        public static void CheckPending(FrostSphere sphere)
        {
            // Pending entries live on the local player, so nothing happens without one.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            string id = Text(sphere.Id);
            List<string> pending = List(player, PendingKey);
            int index = pending.FindIndex(e => e == id || e.StartsWith(id + "@"));
            if (index < 0)
                return;
            string entry = pending[index];
            pending.RemoveAt(index);
            player.m_customData[PendingKey] = string.Join(";", pending);
            // A missing "@" suffix leaves seconds at -1, the same value Later used when it queued
            // the entry.
            float seconds = -1f;
            int cut = entry.IndexOf('@');
            if (cut > 0)
                float.TryParse(entry.Substring(cut + 1), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out seconds);
            if (ZDOMan.instance.GetZDO(sphere.Id) is ZDO zdo)
                FrostSphere.Hasten(zdo, seconds);
        }
    }
}
