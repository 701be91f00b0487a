/*
 * Keeps track of which frozen sphere each player has raised, using three semicolon-separated
 * entries in the player's custom data: the active sphere, the spheres still cracking, and timed
 * requests for spheres that are not loaded. Cast and Restore share one cooldown, pound the cane,
 * raise a sphere and pass it to Replace, which makes it active and shortens the life of any older
 * sphere. Each time change goes through Later. If the sphere's ZDO is loaded, Later applies the
 * time at once; otherwise it queues an "id@seconds" token that CheckPending later consumes for
 * that sphere. Init must run before vanilla prefabs become available so that Register can add the
 * prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // The sea captured on land: Njord's blue sky, pinned still, floating where it was raised.
    internal static class NjordFrost
    {
        public const string PrefabName = "opt_frost_sphere";
        public const float Cooldown = 30f;
        /// <summary>
        /// Time left given to older spheres when another sphere is already cracking. BreakLeft is
        /// the much shorter time BreakAll gives every sphere.
        /// </summary>
        private const float HastenLeft = 5f;
        private const float BreakLeft = 0.4f;
        private const string ActiveKey = "opt_frost_active";
        private const string PendingKey = "opt_frost_pending";
        private const string CrackingKey = "opt_frost_cracking";

        private static bool registered;
        /// <summary>
        /// This is a Time.time timestamp shared by Cast and Restore. Because it is static, one
        /// cooldown covers every player on this client.
        /// </summary>
        private static float readyAt;
        public static float CooldownLeft => Mathf.Max(0f, readyAt - Time.time);

        public static void Init() => PrefabManager.OnVanillaPrefabsAvailable += Register;

        // The prefab has no mesh of its own. FrostSphere draws the sky.
        private static void Register()
        {
            // The event can fire more than once, and the prefab must be added only once.
            if (registered) return;
            registered = true;

            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName);
            // The mesh parts are removed so the prefab draws nothing by itself.
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
            prefab.layer = LayerMask.NameToLayer("piece_nonsolid");
            prefab.transform.localScale = Vector3.one;

            BoxCollider col = prefab.GetComponent<BoxCollider>();
            // A 3-unit trigger box raised 1.2 units sits above the pivot and never blocks
            // movement.
            col.size = new Vector3(3f, 3f, 3f);
            col.isTrigger = true;
            col.center = Vector3.up * 1.2f;

            // The sphere is persistent, so its ZDO and its id outlive the session, and the stored
            // id strings stay valid.
            prefab.GetComponent<ZNetView>().m_persistent = true;
            prefab.AddComponent<FrostSphere>();
            PrefabManager.Instance.AddPrefab(prefab);
        }

        /// <summary>
        /// Writes the id as "user:number", so user 12345 and number 7 give "12345:7". Both parts
        /// are numeric, so neither ';' nor '@' can appear in it.
        /// </summary>
        private static string Text(ZDOID id) => id.UserID + ":" + id.ID;

        private static bool Parse(string text, out ZDOID id)
        {
            id = ZDOID.None;
            string[] parts = text?.Split(':');
            // Any text without exactly one ':' is rejected, and id is left as None.
            if (parts == null || parts.Length != 2) return false;
            if (!long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint number)) return false;
            id = new ZDOID(user, number);
            return true;
        }

        private static bool Ready(Player player)
        {
            if (Time.time < readyAt)
            {
                // With readyAt at 100 and Time.time at 97.2, the message shows 3.
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_cd_frost", Mathf.CeilToInt(readyAt - Time.time)));
                return false;
            }
            return true;
        }

        // Freeze the sea just in front of the player. It stays until something
        // replaces it or it is broken.
        public static void Cast(Player player)
        {
            if (!Ready(player)) return;
            GameObject prefab = ZNetScene.instance?.GetPrefab(PrefabName);
            if (prefab == null) return;
            // The cooldown starts only after the prefab is found, so a failed lookup costs
            // nothing.
            readyAt = Time.time + Cooldown;

            // The cane strikes the ground before the sea comes out.
            NjordCane.Pound(player);

            Vector3 forward = player.transform.forward;
            // Pitch is dropped so the sphere is placed 2 units ahead on the ground plane. If
            // forward is vertical, it normalizes to zero and the sphere appears at the player's
            // feet.
            forward.y = 0f;
            Vector3 pos = player.transform.position + forward.normalized * 2f;

            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            FrostSphere sphere = go.GetComponent<FrostSphere>();
            sphere.Raise();
            Replace(player, sphere);

            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaveExplosion, pos);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_frost_sea_back"));
        }

        // Thaw it and raise it again; it becomes the active sea once more.
        public static void Restore(Player player, FrostSphere sphere)
        {
            if (!Ready(player)) return;
            readyAt = Time.time + Cooldown;

            NjordCane.Pound(player);
            // The sphere is taken off the cracking list first. Otherwise Replace would cut its own
            // time to HastenLeft.
            Forget(player, Text(sphere.Id));
            sphere.Raise();
            Replace(player, sphere);
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaveExplosion, sphere.transform.position);
        }

        // Casting again replaces what was here: the old sea cracks open at once instead of
        // lingering while the new one rises somewhere else.
        private static void Replace(Player player, FrostSphere sphere)
        {
            List<string> cracking = Cracking(player);
            // Every sphere still cracking has its remaining time cut to HastenLeft.
            bool hasten = cracking.Count > 0;
            foreach (string id in cracking) Later(player, id, HastenLeft);

            // The previous active sphere is skipped when it is the same sphere. Example: A is
            // active and B is cracking, then C is cast. B and A both get 5 seconds, the cracking
            // list becomes {B, A}, and C becomes active. With no B, A gets -1 instead.
            if (player.m_customData.TryGetValue(ActiveKey, out string prev) && prev != Text(sphere.Id))
            {
                Later(player, prev, hasten ? HastenLeft : -1f);
                cracking.Add(prev);
            }
            player.m_customData[ActiveKey] = Text(sphere.Id);
            SetCracking(player, cracking);
        }

        // Break it, knowing it is broken: it cracks itself down rather than going at once.
        public static void BreakByHand(Player player, FrostSphere sphere)
        {
            string text = Text(sphere.Id);
            sphere.BeginBreaking();

            // A sphere broken by hand stops being active and is added to the cracking list once.
            if (player.m_customData.TryGetValue(ActiveKey, out string active) && active == text)
                player.m_customData.Remove(ActiveKey);

            List<string> cracking = Cracking(player);
            if (!cracking.Contains(text)) cracking.Add(text);
            SetCracking(player, cracking);

            NjordCane.Pound(player);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_frost_breaking"));
        }

        // Say no. The thaw timer is given up too, so the sea neither breaks later nor again.
        public static void KeepByHand(Player player, FrostSphere sphere)
        {
            string text = Text(sphere.Id);
            sphere.StopBreaking();
            Forget(player, text);
            // The kept sphere becomes active only when no active sphere exists. Otherwise it is
            // tracked under neither key.
            if (!player.m_customData.ContainsKey(ActiveKey)) player.m_customData[ActiveKey] = text;

            NjordCane.Pound(player);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_frost_kept"));
        }

        // Everything of ours out there breaks, each held no longer than a heartbeat.
        public static void BreakAll(Player player)
        {
            List<string> cracking = Cracking(player);
            // The active sphere joins the cracking list. With A active and B cracking, both get
            // 0.4 seconds.
            if (player.m_customData.TryGetValue(ActiveKey, out string active))
            {
                cracking.Add(active);
                player.m_customData.Remove(ActiveKey);
            }
            // With nothing to break, there is no pound and the lists are not written.
            if (cracking.Count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_frost_none"));
                return;
            }

            foreach (string id in cracking) Later(player, id, BreakLeft);
            SetCracking(player, cracking);
            NjordCane.Pound(player);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_frost_broken"));
        }

        // The time left is written into the request itself so an interruption carries it.
        private static void Later(Player player, string text, float seconds)
        {
            // Ids that cannot be parsed are dropped silently.
            if (!Parse(text, out ZDOID id)) return;

            ZDO live = ZDOMan.instance.GetZDO(id);
            if (live != null)
            {
                FrostSphere.Hasten(live, seconds);
                return;
            }

            // Example token: "12345:7@5". InvariantCulture keeps the '.' separator, so
            // CheckPending reads the time back the same way on any locale. A value of -1 is stored
            // as the bare id.
            string token = seconds < 0f ? text : text + "@" + seconds.ToString(CultureInfo.InvariantCulture);
            List<string> pending = List(player, PendingKey);
            // An older request for the same id is replaced, so only the newest one survives.
            // Matching on "id@" keeps "12345:7" from also removing "12345:70".
            pending.RemoveAll(e => e == text || e.StartsWith(text + "@"));
            pending.Add(token);
            player.m_customData[PendingKey] = string.Join(";", pending);
        }

        // Only what is still cracking counts, so casting again while it is does not end the sea.
        private static List<string> Cracking(Player player)
        {
            List<string> list = List(player, CrackingKey);
            // Entries are dropped if they cannot be parsed, or if their ZDO is loaded but no
            // longer cracking. Unloaded ones are kept, because their state cannot be checked.
            list.RemoveAll(text =>
                !Parse(text, out ZDOID id) || (ZDOMan.instance.GetZDO(id) is { } zdo && !FrostSphere.IsCracking(zdo)));
            return list;
        }

        private static void SetCracking(Player player, List<string> list)
        {
            // Building a HashSet collapses duplicate ids before the list is joined.
            player.m_customData[CrackingKey] = string.Join(";", new HashSet<string>(list));
        }

        private static void Forget(Player player, string text)
        {
            List<string> list = List(player, CrackingKey);
            // The list is written back only when the id was actually present.
            if (list.Remove(text)) SetCracking(player, list);
        }

        private static List<string> List(Player player, string key)
        {
            var list = new List<string>();
            if (player.m_customData.TryGetValue(key, out string s) && !string.IsNullOrEmpty(s))
                foreach (string e in s.Split(';')) if (e.Length > 0) list.Add(e);
            return list;
        }

        public static void CheckPending(FrostSphere sphere)
        {
            // Only the local player's requests are looked at.
            Player player = Player.m_localPlayer;
            if (player == null) return;

            string id = Text(sphere.Id);
            List<string> pending = List(player, PendingKey);
            // At most one request is consumed for each call.
            int index = pending.FindIndex(e => e == id || e.StartsWith(id + "@"));
            if (index < 0) return;

            string token = pending[index];
            pending.RemoveAt(index);
            player.m_customData[PendingKey] = string.Join(";", pending);

            float left = -1f;
            // A bare id has no '@', so left stays -1, the same value Later passes through when no
            // time was given.
            int at = token.IndexOf('@');
            if (at > 0) float.TryParse(token.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out left);

            ZDO live = ZDOMan.instance.GetZDO(sphere.Id);
            if (live != null) FrostSphere.Hasten(live, left);
        }
    }
}
