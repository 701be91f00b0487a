using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // ---------------------------------------------------------------- thrones

    // Kvasir, Thor and Njord each get a seat of their own in the hammer menu.
    // A seat can only be built by a player who worships its god and knows about
    // the thrones.
    internal static class Thrones
    {
        public const string ForestName = "LAD_ThroneForest";   // Kvasir
        public const string AsgardName = "LAD_ThroneAsgard";   // Thor
        public const string SeaName   = "LAD_ThroneSea";       // Njord

        // piece index: 0 forest, 1 asgard, 2 sea
        private static readonly string[] Names = { ForestName, AsgardName, SeaName };
        /// <summary>
        /// Gods must stay in the same order as Names: the index is the kind used by every array
        /// here, and Learn finds the kind by looking up the god's name.
        /// </summary>
        private static readonly string[] Gods  = { "Kvasir", "Thor", "Njord" };
        /// <summary>
        /// A kind's hash stays 0 until Add has registered it. CheckSitting skips kinds with hash 0,
        /// so a seat that failed to register is never marked known.
        /// </summary>
        private static readonly int[]    Hashes = new int[3];

        /// <summary>
        /// This is set before the try, so a registration that throws is not retried on a later
        /// call.
        /// </summary>
        private static bool registered;

        /// <summary>
        /// kind must be 0, 1 or 2. Anything else throws from the array index.
        /// </summary>
        public static string GodOf(int kind) => Gods[kind];

        // Knowing the thrones is kept on the player as a custom data entry. Having
        // slain the dragon queen counts as knowing as well.
        private const string KnownKey = "lad_thrones_known";

        private static readonly FieldInfo attachPoint =
            AccessTools.Field(typeof(Player), "m_attachPoint");
        private static readonly MethodInfo updatePieces =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        /// <summary>
        /// Caches KindOf by Unity instance id. A result of -1 is cached as well, so a non-throne
        /// piece is name-checked only once. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, int> kindOfPiece = new Dictionary<int, int>();

        // While a god sits on their own throne the camera pulls far back so the god
        // on the seat is in view. Other seats don't trigger it.
        public const string SitKindKey = "lad_throne_kind";

        private static readonly AccessTools.FieldRef<GameCamera, float> cameraDistance =
            AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

        private static bool sitting;
        private static int sittingKind;            // 0, or kind + 1 of the throne being sat on
        /// <summary>
        /// -1 means no camera values are saved. WideCamera saves only while it is -1 and restores
        /// only while it is not, so a repeated call neither saves twice nor restores twice.
        /// </summary>
        private static float savedMaxDistance = -1f;
        private static float savedDistance;
        /// <summary>
        /// Earliest Time.time for the next CheckSitting pass.
        /// </summary>
        private static float nextSitCheck;

        internal static void Register()
        {
            if (registered)
            {
                return;
            }
            registered = true;

            try
            {
                Add(0, "$lad_throne_forest", "$lad_throne_forest_desc",
                    new RequirementConfig("FineWood", 25, 0, true),
                    new RequirementConfig("Wood", 25, 0, true),
                    new RequirementConfig("RoundLog", 25, 0, true));
                Add(1, "$lad_throne_asgard", "$lad_throne_asgard_desc",
                    new RequirementConfig("Thunderstone", 10, 0, true),
                    new RequirementConfig("Stone", 25, 0, true),
                    new RequirementConfig("Flint", 25, 0, true));
                Add(2, "$lad_throne_sea", "$lad_throne_sea_desc",
                    new RequirementConfig("Flint", 25, 0, true),
                    new RequirementConfig("Thunderstone", 10, 0, true),
                    new RequirementConfig("Thistle", 25, 0, true));
            }
            catch (Exception e)
            {
                // All three Add calls share this try, so an exception in one skips the kinds after
                // it.
                Plugin.Log("Throne registration failed: " + e);
            }
        }

        private static void Add(int kind, string name, string description,
                                params RequirementConfig[] requirements)
        {
            // The seats are copied from the first existing throne or chair piece and
            // registered under their own piece name.
            string basePiece = null;
            // The first candidate that exists wins, so this order sets the preference.
            foreach (string candidate in new[] { "piece_throne01", "piece_throne02",
                                                 "piece_chair02", "piece_chair03", "piece_chair" })
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null)
                {
                    basePiece = candidate;
                    break;
                }
            }
            // With no base the kind is skipped and its hash stays 0.
            if (basePiece == null)
            {
                Plugin.Log("No chair to build the thrones on.");
                return;
            }

            var custom = new CustomPiece(Names[kind], basePiece, new PieceConfig
            {
                Name = name,
                Description = description,
                PieceTable = "Hammer",
                Category = "Furniture",
                CraftingStation = "piece_workbench",
                Requirements = requirements,
            });
            // The prefab is rebuilt before it goes to the piece manager, so the registered piece
            // already has the new model, colliders and icon.
            Rebuild(custom.PiecePrefab, kind);
            PieceManager.Instance.AddPiece(custom);
            // The hash is set only once the piece has been added.
            Hashes[kind] = Names[kind].GetStableHashCode();
            Plugin.Log("Throne " + Names[kind] + " built on " + basePiece + ".");
        }

        // Swaps the copied chair's model for the god's seat. The chair's Chair
        // component stays where it is, only its attach point is moved.
        private static void Rebuild(GameObject prefab, int kind)
        {
            // Both are taken before anything is destroyed. The attach point is a Transform and is
            // not removed below.
            var chair = prefab.GetComponentInChildren<Chair>(true);
            var seat = chair != null ? chair.m_attachPoint : null;

            // every existing renderer is removed, particle objects whole
            int layer = -1;
            foreach (var old in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (layer < 0 && (old is MeshRenderer || old is SkinnedMeshRenderer))
                {
                    layer = old.gameObject.layer;
                }
                // The filter is fetched while the renderer still exists.
                var f = old.gameObject.GetComponent<MeshFilter>();
                if (old is ParticleSystemRenderer)
                {
                    UnityEngine.Object.DestroyImmediate(old.gameObject, true);
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(old, true);
                if (f != null)
                {
                    UnityEngine.Object.DestroyImmediate(f, true);
                }
            }

            // the chair's LOD group references the chair's own renderers, which are gone now
            foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(group, true);
            }

            // and its colliders, the chair's hitbox would stay behind as a wrong solid
            foreach (var col in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col, true);
            }

            // ThroneModel.Build returns the seat point and the box size and center as model-local
            // values. With worldPositionStays false the model keeps its local placement under the
            // prefab root.
            GameObject model = ThroneModel.Build(kind, out Vector3 seatPoint,
                                                 out Vector3 size, out Vector3 center);
            model.transform.SetParent(prefab.transform, false);

            // the solid for the structure system ("piece" layer) is one box around the model
            var solidLayer = LayerMask.NameToLayer("piece");
            var colliderObject = new GameObject("collider");
            colliderObject.layer = solidLayer;
            colliderObject.transform.SetParent(prefab.transform, false);
            var box = colliderObject.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;

            if (kind == 1)
            {
                // every pedestal is solid
                foreach (var pedestal in ThroneArt.Pedestals())
                {
                    var pedestalBox = colliderObject.AddComponent<BoxCollider>();
                    pedestalBox.center = pedestal + Vector3.up * 0.4f;
                    pedestalBox.size = new Vector3(0.7f, 0.8f, 0.7f);
                }

                // three wall sections behind the seat
                foreach (float deg in new[] { 140f, 180f, 220f })
                {
                    var wall = new GameObject("wall_collider") { layer = solidLayer };
                    wall.transform.SetParent(prefab.transform, false);
                    // At 180° this gives (0, 0.85, -2.4), straight behind the seat. At 140° it
                    // gives about (1.41, 0.85, -1.89). The -0.2 matches the z of the step boxes,
                    // and the yaw turns each wall to face the seat.
                    var radians = deg * Mathf.Deg2Rad;
                    wall.transform.localPosition =
                        new Vector3(Mathf.Sin(radians) * 2.2f, 0.85f,
                                    -0.2f + Mathf.Cos(radians) * 2.2f);
                    wall.transform.localRotation = Quaternion.Euler(0f, deg, 0f);
                    wall.AddComponent<BoxCollider>().size = new Vector3(1.6f, 1.7f, 0.4f);
                }

                // the ring behind the seat
                var ringBox = colliderObject.AddComponent<BoxCollider>();
                ringBox.center = ThroneArt.RingCenter - Vector3.up * 0.5f;
                ringBox.size = new Vector3(2.6f, 3.4f, 0.4f);

                // the steps under the seat, each one smaller than the one below
                for (int step = 0; step < 3; step++)
                {
                    // Step 0 is 2.35 wide (a 4.11 box), step 1 is 2.03 (3.55) and step 2 is 1.71
                    // (2.99). The centers sit at 0.07, 0.21 and 0.35 with a height of 0.14, so the
                    // steps stack without gaps.
                    float width = 2.35f - step * 0.32f;
                    var stepBox = colliderObject.AddComponent<BoxCollider>();
                    stepBox.center = new Vector3(0f, step * 0.14f + 0.07f, -0.2f);
                    stepBox.size = new Vector3(width * 1.75f, 0.14f, width * 1.75f);
                }
            }
            if (kind == 2)
            {
                foreach (var block in ThroneArt.SeaBlocks())
                {
                    var blockBox = colliderObject.AddComponent<BoxCollider>();
                    blockBox.center = block.Item1;
                    blockBox.size = block.Item2;
                }
            }

            // a flat pad at ground level under the seat
            var pad = colliderObject.AddComponent<BoxCollider>();
            // Spans 0 to 0.2 in height.
            pad.center = new Vector3(0f, 0.1f, -0.1f);
            pad.size = new Vector3(2.4f, 0.2f, 2.2f);

            // the hover name is the localization key of the throne
            if (chair != null)
            {
                // Indexed by kind, so this array must match the order of Names.
                chair.m_name = "$lad_throne_" + new[] { "forest", "asgard", "sea" }[kind];
            }

            // the player sits at the model's seat point, lowered by the configured drop
            if (seat != null)
            {
                // Example: with a seat point at y 1.0 and a drop of 0.3, the player sits at y 0.7.
                seat.position = prefab.transform.TransformPoint(seatPoint -
                    new Vector3(0f, Plugin.ThroneSitDrop.Value, 0f));
                seat.rotation = prefab.transform.rotation;
            }

            // the chair's own object gets a small collider at the seat so it can be interacted with
            if (chair != null && chair.gameObject != prefab)
            {
                chair.gameObject.layer = solidLayer;
                var priority = chair.gameObject.AddComponent<BoxCollider>();
                // A BoxCollider center is in its own object's space. The seat point is taken from
                // prefab space to world space and then into the chair object's space.
                priority.center = chair.transform.InverseTransformPoint(
                    prefab.transform.TransformPoint(seatPoint - new Vector3(0f, 0.15f, 0f)));
                priority.size = new Vector3(0.95f, 0.4f, 0.8f);
            }

            // the rebuilt model is what wear and tear swaps between its three states
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // All three states point at the one model, so no wear level can bring back the
                // removed chair meshes.
                wear.m_new = wear.m_worn = wear.m_broken = model;
            }

            // a new LOD group over the model's own renderers
            var lod = model.AddComponent<LODGroup>();
            // The model is culled once it fills less than 1.5% of the screen height.
            lod.SetLODs(new[] { new LOD(0.015f, model.GetComponentsInChildren<Renderer>(true)) });
            lod.RecalculateBounds();

            // CheckSitting finds this component through GetComponentInParent from the attach
            // point, so it must sit on the prefab root.
            prefab.AddComponent<ThroneFx>().Kind = kind;
            if (kind == 2)
            {
                prefab.AddComponent<SeaThroneFrost>();
            }

            try
            {
                // If rendering fails or returns null, the piece keeps the icon of the copied
                // chair.
                var sprite = RenderManager.Instance.Render(prefab,
                                                           Quaternion.Euler(18f, 200f, 0f));
                if (sprite != null)
                {
                    prefab.GetComponent<Piece>().m_icon = sprite;
                }
            }
            catch (Exception e)
            {
                Plugin.Log("Throne icon not rendered: " + e.Message);
            }
        }

        public static int KindOf(Piece piece)
        {
            if (piece == null)
            {
                return -1;
            }
            int id = piece.GetInstanceID();
            if (kindOfPiece.TryGetValue(id, out int cached))
            {
                return cached;
            }
            string name = piece.name;
            int kind = -1;
            for (int i = 0; i < 3; i++)
            {
                // This is a prefix match, so instances whose names carry a suffix after the piece
                // name still match.
                if (name.StartsWith(Names[i], StringComparison.Ordinal))
                {
                    kind = i;
                    break;
                }
            }
            kindOfPiece[id] = kind;
            return kind;
        }

        // Unlocked means: this player worships this god AND knows the thrones.
        public static bool Unlocked(Player player, int kind)
        {
            // kind must be 0..2.
            if (player == null || !Plugin.IsGod(player, Gods[kind]))
            {
                return false;
            }
            // Either the stored flag or the dragon queen's defeat unlocks the seat.
            return player.m_customData.ContainsKey(KnownKey) ||
                   Progress.BossDown("defeated_dragon", "TrophyDragonQueen");
        }

        public static IEnumerator Learn(Player player, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Unity's null check also catches a player destroyed during the wait.
            if (player == null)
            {
                yield break;
            }
            string god = Plugin.GodName(player);
            int kind = Array.IndexOf(Gods, god);
            // Players who worship none of the three gods learn nothing.
            if (kind < 0)
            {
                yield break;
            }
            player.m_customData[KnownKey] = "1";
            player.m_customData["lad_known_" + Names[kind]] = "1";
            // Refreshes the build list so the seat can be built at once. It is skipped if the
            // method wasn't found.
            updatePieces?.Invoke(player, null);
            var names = new[] { "$lad_throne_forest", "$lad_throne_asgard", "$lad_throne_sea" };
            player.Message(MessageHud.MessageType.Center,
                           Loc.T("lad_throne_learned",
                                 Localization.instance.Localize(names[kind])));
        }

        private static void CheckSitting(Player player)

        {
            // This limits the check to four passes a second.
            if (Time.time < nextSitCheck)
            {
                return;
            }
            nextSitCheck = Time.time + 0.25f;

            // every throne that is unlocked is remembered as known
            for (int i = 0; i < 3; i++)
            {
                if (Hashes[i] != 0 &&
                    !player.m_customData.ContainsKey("lad_known_" + Names[i]) &&
                    Unlocked(player, i))
                {
                    player.m_customData["lad_known_" + Names[i]] = "1";
                }
            }

            int kind = 0;
            if (player.IsAttached() && attachPoint != null)
            {
                var point = attachPoint.GetValue(player) as Transform;
                ThroneFx throne = point != null ? point.GetComponentInParent<ThroneFx>() : null;
                // Only the player's own god's seat counts. kind + 1 keeps 0 free to mean "not
                // sitting".
                kind = throne != null && Plugin.IsGod(player, Gods[throne.Kind])
                    ? throne.Kind + 1 : 0;
            }
            bool desired = kind > 0;
            // The ZDO is written only when the state changes.
            if (kind == sittingKind)
            {
                return;
            }
            // The camera toggles only when moving between sitting and not sitting.
            if (desired != sitting)
            {
                WideCamera(desired);
            }
            sitting = desired;
            sittingKind = kind;

            // shared so other players can see who sits on which throne
            var view = KvasirDisguise.nview(player);
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(SitKindKey, kind);
            }
        }

        // which throne this player is sitting in (0 = not sitting), local or remote
        public static int SittingKind(Player player)
        {
            if (player == Player.m_localPlayer)
            {
                return sittingKind;
            }
            var view = KvasirDisguise.nview(player);
            // For remote players this is read from the shared ZDO, defaulting to 0.
            return view != null && view.IsValid() ? view.GetZDO().GetInt(SitKindKey, 0) : 0;
        }

        private static void WideCamera(bool on)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null)
            {
                return;
            }
            if (on && savedMaxDistance < 0f)
            {
                savedMaxDistance = cam.m_maxDistance;
                savedDistance = cameraDistance(cam);
                // Example: a max of 6 and a distance of 4 become 18 and 11. A player already at
                // max 20 stays at 20.
                cam.m_maxDistance = Mathf.Max(savedMaxDistance, 18f);
                cameraDistance(cam) = Mathf.Max(savedDistance, 11f);
            }
            else if (!on && savedMaxDistance >= 0f)
            {
                cam.m_maxDistance = savedMaxDistance;
                // Min keeps any closer zoom chosen while seated. Example: saved 4, current 11
                // gives 4. Saved 4, current 3 stays 3.
                cameraDistance(cam) = Mathf.Min(cameraDistance(cam), savedDistance);
                savedMaxDistance = -1f;
            }
        }

        public static bool Sitting(Player player)
        {
            if (player == Player.m_localPlayer)
            {
                return sitting;
            }
            var view = KvasirDisguise.nview(player);
            return view != null && view.IsValid() && view.GetZDO().GetInt(SitKindKey, 0) > 0;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player is tracked. Remote players are read from the ZDO.
                if (__instance == Player.m_localPlayer)
                {
                    CheckSitting(__instance);
                }
            }
        }

        // Leaving the world restores the camera.
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    // The camera is restored only if it was widened. The state is reset so the
                    // next local player starts out not sitting.
                    if (sitting)
                    {
                        WideCamera(false);
                    }
                    sitting = false;
                    sittingKind = 0;
                }
            }
        }

        // A throne can only be built once it is unlocked for this player.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Player_HaveRequirements_Patch
        {
            private static void Postfix(Player __instance, Piece piece, ref bool __result)
            {
                // This only narrows the check and never turns a failed check into success.
                if (!__result)
                {
                    return;
                }
                int kind = KindOf(piece);
                // Non-throne pieces return -1 and are left alone.
                if (kind >= 0 && !Unlocked(__instance, kind))
                {
                    __result = false;
                }
            }
        }
    }
}
