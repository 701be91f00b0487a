/*
 * Adds a buildable chariot piece for players of the god Thor, cloned from the game's Cart and
 * rebuilt into a new physical vehicle. Register runs once, calls Rebuild on the cloned prefab and
 * only then hands the piece to the piece manager. Rebuild strips the cart's parts, then adds a
 * model, a one-rigidbody hull of box colliders, two seats, hinged wheel bodies, a kinematic goat
 * team and a driver spot. Unlocked and Learn share per-player custom data keys that gate the
 * piece. Two Harmony patches hold inputs while the chariot is airborne and refuse the build
 * requirements until the chariot is unlocked.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal static class Chariots
    {
        /// <summary>
        /// Also the prefix IsChariot matches on, and the suffix of the per-piece known key written
        /// by Unlocked and Learn.
        /// </summary>
        public const string ThorName = "LAD_ChariotThor";
        public const string Queen = "SeekerQueen";
        /// <summary>
        /// Per-player custom data key: Learn writes it and Unlocked reads it.
        /// </summary>
        private const string KnownKey = "lad_chariot_known";

        /// <summary>
        /// Set before any work, so a missing cart or a thrown exception is not retried on a later
        /// call.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Looked up by reflection and may be null, which is why Learn invokes it with ?.
        /// </summary>
        private static readonly System.Reflection.MethodInfo updatePieces =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        /// <summary>
        /// Caches IsChariot results by Unity instance ID. An entry is added on the first lookup of
        /// a piece and kept.
        /// </summary>
        private static readonly Dictionary<int, bool> chariotPiece = new Dictionary<int, bool>();

        internal static void Register()
        {
            if (registered) return;
            registered = true;
            try
            {
                // Without the base Cart prefab nothing is cloned or added.
                if (PrefabManager.Instance.GetPrefab("Cart") == null)
                {
                    Plugin.Log("No cart to build the chariot on.");
                    return;
                }
                // Each requirement is built with its recover flag set to true.
                var def = new CustomPiece(ThorName, "Cart", new PieceConfig
                {
                    Name = "$lad_chariot_thor", Description = "$lad_chariot_thor_desc",
                    PieceTable = "Hammer", Category = "Misc",
                    CraftingStation = "piece_workbench",
                    Requirements = new[] { new RequirementConfig("YggdrasilWood", 20, 0, true), new RequirementConfig("FineWood", 20, 0, true), new RequirementConfig("Iron", 10, 0, true), new RequirementConfig("Carapace", 10, 0, true) },
                });
                // Must run before AddPiece, so the registered prefab is already the rebuilt one.
                Rebuild(def.PiecePrefab);
                PieceManager.Instance.AddPiece(def);
                Plugin.Log("Chariot LAD_ChariotThor built on Cart.");
            }
            catch (System.Exception e) { Plugin.Log("Chariot registration failed: " + e); }
        }

        /// <summary>
        /// Order matters: the cart's components are removed first, then the new parts are added.
        /// The root object and its own Rigidbody, Piece and WearNTear stay and are reused.
        /// </summary>
        private static void Rebuild(GameObject prefab)
        {
            // the cart's own chassis, sockets, bodies and look go
            foreach (var v in prefab.GetComponentsInChildren<Vagon>(true))
                Object.DestroyImmediate(v, true);
            // Joints are removed before their child bodies are destroyed below.
            foreach (var j in prefab.GetComponentsInChildren<Joint>(true))
                Object.DestroyImmediate(j, true);
            foreach (var r in prefab.GetComponentsInChildren<Rigidbody>(true))
                if (r.gameObject != prefab) Object.DestroyImmediate(r.gameObject, true);
            foreach (var c in prefab.GetComponentsInChildren<Container>(true))
                Object.DestroyImmediate(c, true);
            // the layer the cart's own look is on decides which camera sees ours
            int pieceLayer = -1;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // The first mesh or skinned mesh renderer found fixes pieceLayer. It is read
                // before that renderer is destroyed.
                if (pieceLayer < 0 && (r is MeshRenderer || r is SkinnedMeshRenderer))
                    pieceLayer = r.gameObject.layer;
                var filter = r.GetComponent<MeshFilter>();
                // particle renderers go together with their object
                if (r is ParticleSystemRenderer) { Object.DestroyImmediate(r.gameObject, true); continue; }
                // Only the renderer and its mesh filter go; the object stays in case other
                // children hang from it.
                Object.DestroyImmediate(r, true);
                if (filter != null) Object.DestroyImmediate(filter, true);
            }
            foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
                Object.DestroyImmediate(lod, true);
            // and so do the cart's colliders
            foreach (var col in prefab.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(col, true);
            foreach (var a in prefab.GetComponentsInChildren<AudioSource>(true))
                Object.DestroyImmediate(a, true);

            var mats = ThroneModel.Materials(3);
            var model = ThroneModel.Renderer(ThroneArt.BuildChariot(), mats, "chariot_model", true);
            model.transform.SetParent(prefab.transform, false);

            // The root's layer goes to the seat, wheel and team objects, so their colliders share
            // it. Their visuals get drawLayer later.
            var layer = prefab.layer;

            // One rigidbody carries the whole chassis, so the cart is a solid object.
            var mat = new PhysicsMaterial("lad_chariot")
            {
                dynamicFriction = 0.05f, staticFriction = 0.05f, // slides and pushes off others
                frictionCombine = PhysicsMaterialCombine.Minimum, bounciness = 0f,
            };
            var wheelMat = new PhysicsMaterial("lad_chariot_wheel")
            {
                dynamicFriction = 0.9f, staticFriction = 1.0f, // rolls on the ground instead of sliding
                frictionCombine = PhysicsMaterialCombine.Maximum, bounciness = 0f,
            };
            // Normally the surviving root body. A new one is added only if the root had none.
            var hull = prefab.GetComponent<Rigidbody>();
            if (hull == null) hull = prefab.AddComponent<Rigidbody>();
            hull.isKinematic = false;
            hull.useGravity = true;
            hull.mass = 340f;
            hull.linearDamping = 0.15f;
            hull.angularDamping = 1.5f;
            hull.constraints = RigidbodyConstraints.None;
            hull.interpolation = RigidbodyInterpolation.Interpolate;
            hull.collisionDetectionMode = CollisionDetectionMode.Continuous;
            hull.centerOfMass = new Vector3(0f, 0.95f, 0.05f);
            var floor = 0.98f;
            var length = 2.1f;
            var inner = 0.84f;
            // Floor slab 1.68 wide (inner × 2), 0.1 thick and 2.1 long at height 0.98. The next
            // two boxes are side walls at x = ±0.84 rising from about 0.975 to 1.525.
            Box(prefab, new Vector3(0f, floor, 0f), new Vector3(inner * 2f, 0.1f, length), mat);
            Box(prefab, new Vector3(-inner, floor + 0.27f, 0f), new Vector3(0.08f, 0.55f, length), mat);
            Box(prefab, new Vector3(inner, floor + 0.27f, 0f), new Vector3(0.08f, 0.55f, length), mat);
            // the open back is the way on, held by a sill so nobody tips out
            var sill = 0.48f;
            // Sill spans y 0.98 to 1.46 and z 0.52 to 1.04.
            Box(prefab, new Vector3(0f, floor + sill / 2f, 0.78f), new Vector3(1.0f, sill, 0.52f), mat);
            // knee wall at the front the driver cannot stand into
            var knee = 0.62f;
            // Knee wall spans y 0.98 to 1.60 and z −1.02 to −0.10.
            Box(prefab, new Vector3(0f, floor + knee / 2f, -0.56f), new Vector3(1.3f, knee, 0.92f), mat);

            // two seats, each its own attach point
            for (int i = 0; i < 2; i++)
            {
                var seat = new GameObject("seat_" + i) { layer = layer };
                seat.transform.SetParent(prefab.transform, false);
                seat.transform.localPosition = ThroneArt.PassengerSpot(i);
                // A positive facing keeps the seat forward; zero or negative turns it 180 degrees
                // about y.
                seat.transform.localRotation = Quaternion.Euler(0f, ThroneArt.PassengerFacing(i) > 0 ? 0f : 180f, 0f);
                var col = seat.AddComponent<BoxCollider>();
                // Offsets the collider by the seat's own height, so in prefab space it is centred
                // at 0.98 + 0.62 + 0.07 = 1.67. Being 0.14 thick it spans 1.60 to 1.74 and rests
                // on top of the knee wall. The seat only turns about y, so the offset holds for
                // both facings.
                col.center = new Vector3(0f, floor + knee + 0.07f - ThroneArt.PassengerSpot(i).y, 0f);
                col.size = new Vector3(1.26f, 0.14f, 0.42000002f);
                seat.AddComponent<ChariotSeat>();
            }

            // Each wheel is its own body, carrying its own mesh, child of the prefab root,
            // held to the hull by a hinge joint around its axle.
            for (int side = -1; side <= 1; side += 2)
            {
                // side −1 gives the left wheel at x = −0.98, and +1 gives the right one.
                var wh = ThroneModel.Renderer(ThroneArt.Wheel(), mats, side < 0 ? "wheel_l" : "wheel_r", true);
                wh.layer = layer;
                wh.transform.SetParent(prefab.transform, false);
                wh.transform.localPosition = new Vector3(side * 0.98f, 0.8f, -0.25f);
                var col = wh.AddComponent<CapsuleCollider>();
                col.direction = 0; // its axle is its own x
                // The radius equals the wheel's 0.8 height, so the capsule's underside meets the
                // prefab's ground level.
                col.radius = 0.8f;
                col.height = 1.72f;
                col.sharedMaterial = wheelMat;
                var wheel = wh.AddComponent<Rigidbody>();
                wheel.mass = 25f;
                wheel.angularDamping = 0.05f;
                wheel.interpolation = RigidbodyInterpolation.Interpolate;
                wheel.maxAngularVelocity = 40f;
                var hinge = wh.AddComponent<HingeJoint>();
                // With the anchor at the wheel's centre and the axis on local x, the wheel spins
                // only about its axle relative to the hull.
                hinge.connectedBody = hull;
                hinge.axis = Vector3.right;
                hinge.anchor = Vector3.zero;
                hinge.enablePreprocessing = false;
            }

            // The team is a child whose pivot sits at the first goat, so rotating it
            // swings the whole team around that point.
            var teamPivot = ThroneArt.GoatSpots[0].z;
            var goatTeam = new GameObject("goat_team") { layer = layer };
            goatTeam.transform.SetParent(prefab.transform, false);
            goatTeam.transform.localPosition = new Vector3(0f, 0f, teamPivot);

            var rb = goatTeam.AddComponent<Rigidbody>();
            // Kinematic, so the team is moved by code and not pushed by physics. Its body box
            // still collides with others.
            rb.isKinematic = true;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            var bodyScale = 1.3f;
            Box(goatTeam, new Vector3(0f, 1.1f * bodyScale, 0.36f * bodyScale), new Vector3(1.75f, 0.9f * bodyScale, 2.12f * bodyScale), mat);
            for (int i = 0; i < ThroneArt.GoatSpots.Length; i++)
                GoatRig.Build(goatTeam.transform, ThroneModel.Materials(i == 0 ? 5 : 4), "goat_" + i,
                    ThroneArt.GoatSpots[i] - new Vector3(0f, 0f, teamPivot), i);

            // the yoke moves with the team, so its vertices are placed relative to the pivot
            var yoke = ThroneArt.BuildYoke();
            // A yoke vertex at z = teamPivot ends at local z 0 under the team. The yoke looks
            // unchanged at rest but turns with the team.
            for (int i = 0; i < yoke.Vertices.Count; i++) yoke.Vertices[i] -= new Vector3(0f, 0f, teamPivot);
            ThroneModel.Renderer(yoke, mats, "chariot_yoke", true).transform.SetParent(goatTeam.transform, false);

            // Uses the "piece" layer if the cart had no mesh renderer.
            var drawLayer = pieceLayer >= 0 ? pieceLayer : LayerMask.NameToLayer("piece");
            Looks.SetLayer(model, drawLayer);
            Looks.SetLayer(goatTeam, drawLayer);
            // Only the descendants of each wheel get drawLayer. The wheel object, which holds the
            // collider and body, keeps the physics layer set above.
            foreach (Transform t in prefab.transform)
                if (t.name.StartsWith("wheel_"))
                    foreach (var d in t.GetComponentsInChildren<Transform>(true))
                        if (d != t) d.gameObject.layer = drawLayer;
            Plugin.Log("Chariot drawn on layer " + LayerMask.LayerToName(drawLayer) + ".");

            // the driver's spot
            var driver = new GameObject("driver");
            driver.transform.SetParent(prefab.transform, false);
            driver.transform.localPosition = ThroneArt.DriverSpot;

            // Added after the seats, wheels, team and driver objects exist under the prefab.
            prefab.AddComponent<Chariot>();

            // every wear state shows the model we made
            var wear = prefab.GetComponent<WearNTear>();
            // Damage states would otherwise point at the destroyed cart objects.
            if (wear != null)
            {
                wear.m_new = model;
                wear.m_worn = model;
                wear.m_broken = model;
            }

            // an icon of the chariot replaces the cart's
            try
            {
                // If rendering fails or returns null, the cart's icon stays on the piece.
                var icon = RenderManager.Instance.Render(prefab, Quaternion.Euler(20f, 210f, 0f));
                if (icon != null) prefab.GetComponent<Piece>().m_icon = icon;
            }
            catch (System.Exception e) { Plugin.Log("Chariot icon not rendered: " + e.Message); }

            // Adds another collider to the same object each call, so one body can carry several
            // boxes.
            void Box(GameObject on, Vector3 center, Vector3 size, PhysicsMaterial physics)
            {
                var box = on.AddComponent<BoxCollider>();
                box.center = center;
                box.size = size;
                box.sharedMaterial = physics;
            }
        }

        /// <summary>
        /// Matches clones too, since Unity names an instance after its prefab with a suffix. The
        /// name check runs once per instance ID.
        /// </summary>
        public static bool IsChariot(Piece piece)
        {
            if (piece == null) return false;
            int id = piece.GetInstanceID();
            if (!chariotPiece.TryGetValue(id, out bool chariot))
            {
                chariot = piece.name.StartsWith(ThorName, System.StringComparison.Ordinal);
                chariotPiece[id] = chariot;
            }
            return chariot;
        }

        /// <summary>
        /// Requires the Thor god. The chariot then counts as known if Learn has run for this player
        /// or the queen boss is down. Each call that finds it known also writes the per-piece key
        /// if it is absent.
        /// </summary>
        public static bool Unlocked(Player player)
        {
            if (player == null || !Plugin.IsGod(player, "Thor")) return false;
            bool known = player.m_customData.ContainsKey(KnownKey) || Progress.BossDown("defeated_queen", "TrophySeekerQueen");
            // once unlocked, the piece itself is marked known as well
            if (known && !player.m_customData.ContainsKey("lad_known_" + ThorName)) player.m_customData["lad_known_" + ThorName] = "1";
            return known;
        }

        /// <summary>
        /// Coroutine: after the delay it re-checks the player and the god, because either may have
        /// changed while waiting. It then writes both keys, refreshes the build list and shows a
        /// message.
        /// </summary>
        public static System.Collections.IEnumerator Learn(Player player, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (player == null || !Plugin.IsGod(player, "Thor")) yield break;
            player.m_customData[KnownKey] = "1";
            player.m_customData["lad_known_" + ThorName] = "1";
            // the hammer menu was built without it, so the available pieces are rebuilt
            updatePieces?.Invoke(player, null);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_chariot_learned"));
        }

        // while the chariot is airborne, the controls of those aboard are held
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class Player_SetControls_Patch
        {
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool dodge)
            {
                // Acts only on the local player while attached to something.
                if (!ReferenceEquals(__instance, Player.m_localPlayer) || !__instance.IsAttached()) return;
                // the driver keeps steering; only jumping, attacking and dodging are held
                if (__instance.GetDoodadController() is Chariot mine)
                {
                    // Movement, block and crouch still pass through, so the driver can steer in
                    // the air.
                    if (mine.Airborne) jump = attack = attackHold = secondaryAttack = secondaryAttackHold = dodge = false;
                    return;
                }
                // A passenger is recognised by the ChariotSeat above their attach point.
                // Attachments without one are left alone.
                var point = ChariotSeat.attachPoint(__instance);
                var seat = point != null ? point.GetComponentInParent<ChariotSeat>() : null;
                if (seat != null && seat.Airborne)
                {
                    // Passengers lose movement and all actions while airborne; jump is not
                    // touched.
                    movedir = Vector3.zero;
                    attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = crouch = dodge = false;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        private static class Player_HaveRequirements_Patch
        {
            private static void Postfix(Player __instance, Piece piece, ref bool __result)
            {
                // Only turns an allowed build into a refused one. It never grants requirements the
                // player lacks.
                if (__result && Chariots.IsChariot(piece) && !Chariots.Unlocked(__instance))
                    __result = false;
            }
        }
    }
}
