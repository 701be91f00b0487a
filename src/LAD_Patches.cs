/*
 * Grants god-specific gifts to players near a boss when it dies. A Harmony prefix on
 * Character.OnDeath broadcasts a routed RPC carrying the boss's position and prefab name. Each
 * receiving client checks its own local player and a 30 s cooldown, then starts coroutines on the
 * plugin instance that wait, pick a ground spot ahead of the player, play a delivery effect and
 * spawn the item prefab there. GiftFx supplies those effects: a crater, a bee swarm moved by
 * Flight, and an ice spike whose IceSpikeFx shatters on a timer shared with the Njord coroutine.
 */
using System.Collections;
using HarmonyLib;
using NorseDemigods;
using NorseDemigods.Abilities;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Whoever lands the killing blow on a boss sends one routed RPC with the
    // boss's position; every client within range then grants its local player
    // the gift of the god they follow.
    internal static class BossGifts
    {
        private const string RpcName = "LAD_BossGift";
        private const string Boss = "Dragon";
        private const string SecondBoss = "GoblinKing";
        private const float Range = 200f;
        /// <summary>
        /// Time.time of this client's last gift. It starts at 0, so nothing is granted until
        /// Time.time passes 30 s. Bosses dying within 30 s of each other yield only one gift.
        /// </summary>
        private static float lastGift;

        /// <summary>
        /// Does nothing while ZRoutedRpc.instance is null, so it has to run once the routed RPC
        /// system exists and before any boss dies.
        /// </summary>
        public static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<Vector3, string>(RpcName, RPC_BossKilled);
        }

        /// <summary>
        /// Runs on every peer that receives the broadcast, the sender included. Each peer filters
        /// on its own local player, so only players alive and within 200 m of the death spot are
        /// rewarded.
        /// </summary>
        private static void RPC_BossKilled(long sender, Vector3 position, string boss)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() ||
                Vector3.Distance(player.transform.position, position) > Range ||
                Time.time - lastGift < 30f)
            {
                return;
            }
            // The cooldown is stamped before the god is checked, so a player following none of
            // these gods still uses it up.
            lastGift = Time.time;
            string god = Plugin.GodName(player);
            if (boss == "SeekerQueen")
            {
                // Coroutines start on the plugin's MonoBehaviour because this static class cannot
                // host them.
                if (god == "Thor") { Plugin.Instance.StartCoroutine(Chariots.Learn(player, 6f)); }
                else if (god == "Njord") { Plugin.Instance.StartCoroutine(NjordRay.Learn(player, 6f)); }
                else if (god == "Kvasir") { Plugin.Instance.StartCoroutine(KvasirHive.Learn(player, 6f)); }
                return;
            }
            if (boss == SecondBoss)
            {
                if (god == "Njord") { Plugin.Instance.StartCoroutine(NjordGift(player, "NjordWorldEaterPatch")); }
                else if (god == "Kvasir") { Plugin.Instance.StartCoroutine(KvasirGift(player, "KvasirHoneyBark")); }
                else if (god == "Thor") { Plugin.Instance.StartCoroutine(ThorGift(player, true)); }
                return;
            }
            // Any name other than SeekerQueen and GoblinKing lands here; since the patch sends
            // only three names, in practice this is Dragon. Thrones.Learn runs for every god, with
            // 26 for Thor and 12 otherwise, and then the god's own gift is added.
            Plugin.Instance.StartCoroutine(Thrones.Learn(player, god == "Thor" ? 26f : 12f));
            if (god == "Thor") { Plugin.Instance.StartCoroutine(ThorGift(player, false)); }
            else if (god == "Kvasir") { Plugin.Instance.StartCoroutine(KvasirGift(player, "KvasirPoetryBook")); }
            else if (god == "Njord") { Plugin.Instance.StartCoroutine(NjordGift(player, "NjordCane")); }
        }

        /// <summary>
        /// The forward vector is flattened, then a 40 m ray is cast down from 20 m above the
        /// target, so ground within 20 m above or below it is found. Otherwise the flat point is
        /// returned. Facing straight up or down normalises to zero and yields the player's own
        /// position.
        /// </summary>
        private static Vector3 SpotInFront(Player player, float distance)
        {
            Vector3 ahead = player.transform.forward;
            ahead.y = 0f;
            Vector3 target = player.transform.position + ahead.normalized * distance;
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            if (Physics.Raycast(target + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 40f, mask))
            {
                return hit.point;
            }
            return target;
        }

        /// <summary>
        /// An unknown prefab name or an unloaded scene makes this return without spawning anything.
        /// </summary>
        private static void SpawnItem(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab != null) { Object.Instantiate(prefab, position, rotation); }
        }

        /// <summary>
        /// grip is true for GoblinKing: the strike comes after 8 s instead of 20 and adds two more
        /// items.
        /// </summary>
        private static IEnumerator ThorGift(Player player, bool grip)
        {
            yield return new WaitForSeconds(grip ? 8f : 20f);
            // The player may be gone after the wait. A destroyed Unity object compares equal to
            // null, so the coroutine stops here.
            if (player == null) { yield break; }
            Vector3 spot = SpotInFront(player, 5f);
            // The bolt runs from 45 m straight above the landing spot down to it, followed by
            // impact, sound, shake and crater.
            AbilityLightningStrike.CreateLightningBeamEffects(spot + Vector3.up * 45f, spot);
            Helper.DestroyFx(Helper.SpawnGameObject(NorseDemigods.Resources.FxLightningHit, spot, Quaternion.identity), false, false);
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxLightningStart, spot);
            CameraShake.Add(spot, 30f, 0.8f);
            GiftFx.Crater(spot);
            SpawnItem("ThorStarShard", spot + Vector3.up * 0.3f, Random.rotation);
            if (grip)
            {
                // The extra items sit 0.7 m to the player's right and 0.8 m to the left of the
                // star, using the player's facing at landing time.
                SpawnItem("ThorRuneGrip", spot + player.transform.right * 0.7f + Vector3.up * 0.3f,
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                SpawnItem("ThorJarngreipr", spot - player.transform.right * 0.8f + Vector3.up * 0.3f,
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_gift_star_grip"));
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_gift_star"));
            }
        }

        // Kvasir's gift is carried in by a swarm of bees.
        private static IEnumerator KvasirGift(Player player, string gift)
        {
            yield return new WaitForSeconds(4f);
            if (player == null) { yield break; }
            Vector3 spot = SpotInFront(player, 3f);
            // Normalising the random point puts it on the circle's edge. The swarm therefore
            // always starts 25 m away horizontally, 4 m up.
            Vector2 offset = Random.insideUnitCircle.normalized * 25f;
            Vector3 start = spot + new Vector3(offset.x, 4f, offset.y);
            bool bark = gift == "KvasirHoneyBark";
            // The cast gives the conditional a delegate type so either builder can be passed. The
            // builder receives the swarm transform, and its result hangs beneath the bees.
            GiftFx.BeeSwarm(start, spot + Vector3.up * 1.2f, 4f, bark ? (System.Func<Transform, GameObject>)KvasirBarkArt.BuildDrop : BookModel.Build);
            player.Message(MessageHud.MessageType.Center,
                Loc.T(bark ? "lad_gift_bees_bark" : "lad_gift_bees"));
            // This second 4 s wait matches the flight duration passed above, so the item appears
            // as the swarm arrives. spot was captured earlier, so the player is not needed again.
            yield return new WaitForSeconds(4f);
            SpawnItem(gift, spot + Vector3.up * 1f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        }

        // Njord's gift is a cold gift: a spike of ice punches up, then shatters
        // to release the gift.
        private static IEnumerator NjordGift(Player player, string gift)
        {
            yield return new WaitForSeconds(4f);
            if (player == null) { yield break; }
            Vector3 spot = SpotInFront(player, 4f);
            GiftFx.IceSpike(spot);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_gift_ice"));
            // SpikeShatterTime is the same constant IceSpikeFx uses to break the ice, so the item
            // appears as the spike shatters.
            yield return new WaitForSeconds(GiftFx.SpikeShatterTime);
            SpawnItem(gift, spot + Vector3.up * 0.6f, Quaternion.Euler(0f, Random.Range(0f, 360f),
                gift == "NjordCane" ? 90f : 0f));
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaterSplash, spot);
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_Patch
        {
            /// <summary>
            /// Runs before the game's OnDeath on whichever peer executes it. Players and non-bosses
            /// return early, and only the three listed prefabs are broadcast.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                if (__instance.IsPlayer() || !__instance.IsBoss()) { return; }
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                if (prefab == Boss || prefab == SecondBoss || prefab == "SeekerQueen")
                {
                    ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName,
                        __instance.transform.position, prefab);
                }
            }
        }
    }

    // Visual events that deliver the gifts.
    internal static class GiftFx
    {
        /// <summary>
        /// Shared with NjordGift so the item delay and the shatter stay in step.
        /// </summary>
        public const float SpikeShatterTime = 4f;

        // A dark scorched bowl ringed with rubble where the star lands.
        public static void Crater(Vector3 spot)
        {
            // Every piece is a child of marker, so the single timed Destroy at the end removes the
            // whole crater after 600 s.
            GameObject marker = new GameObject("star_crater");
            marker.transform.position = spot;

            Material scorch = new Material(Combat.LineMaterial)
            {
                color = new Color(0.05f, 0.04f, 0.035f, 0.85f)
            };
            GameObject pan = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // DestroyImmediate removes the primitive's collider at once, so the crater pieces
            // block neither movement nor raycasts, even in the frame they are made.
            Object.DestroyImmediate(pan.GetComponent<Collider>());
            pan.transform.SetParent(marker.transform, false);
            pan.transform.localPosition = Vector3.up * 0.03f;
            // A 3.2 m disc squashed to 0.02 of the cylinder's height and lifted 3 cm above the
            // spot.
            pan.transform.localScale = new Vector3(3.2f, 0.02f, 3.2f);
            pan.GetComponent<MeshRenderer>().sharedMaterial = scorch;

            Material rim = new Material(Combat.LineMaterial)
            {
                color = new Color(0.16f, 0.14f, 0.12f, 1f)
            };
            for (int i = 0; i < 14; i++)
            {
                // Chunks are spaced 2π/14 (about 0.45 rad) apart with ±0.15 rad of jitter. The
                // whole offset, height included, is scaled by 1.5–2, so chunks sit 1.5–2 m out and
                // 0.15–0.2 m up.
                float angle = i * Mathf.PI * 2f / 14f + Random.Range(-0.15f, 0.15f);
                GameObject chunk = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.DestroyImmediate(chunk.GetComponent<Collider>());
                chunk.transform.SetParent(marker.transform, false);
                chunk.transform.localPosition = new Vector3(Mathf.Cos(angle), 0.1f, Mathf.Sin(angle)) *
                                                Random.Range(1.5f, 2f);
                chunk.transform.localRotation = Random.rotation;
                chunk.transform.localScale = Vector3.one * Random.Range(0.2f, 0.45f);
                chunk.GetComponent<MeshRenderer>().sharedMaterial = rim;
            }

            DustCloud.Spawn(spot, 3f);
            Object.Destroy(marker, 600f);
        }

        // A swarm of bees flies a wobbling path to the player, carrying the gift's
        // model beneath it.
        public static void BeeSwarm(Vector3 from, Vector3 to, float duration, System.Func<Transform, GameObject> carried)
        {
            // The bee visual is borrowed from the Beehive prefab's bee effect. If either is
            // absent, the swarm flies without bees but still carries the payload.
            GameObject hive = ZNetScene.instance?.GetPrefab("Beehive");
            GameObject bees = hive != null ? hive.GetComponent<Beehive>()?.m_beeEffect : null;
            GameObject swarm = new GameObject("kvasir_bees");
            swarm.transform.position = from;
            if (bees != null)
            {
                GameObject effect = Object.Instantiate(bees, swarm.transform, false);
                effect.transform.localPosition = Vector3.zero;
                effect.SetActive(true);
            }
            // The builder's result is used without a null check, and its local position is then
            // set 0.6 down.
            GameObject payload = carried(swarm.transform);
            payload.transform.localPosition = Vector3.down * 0.6f;
            swarm.AddComponent<Flight>().Setup(from, to, duration);
        }

        // A spike of ice grows out of the ground, cracks, then shatters.
        public static void IceSpike(Vector3 spot)
        {
            GameObject anchor = new GameObject("njord_ice_spike");
            anchor.transform.position = spot;
            anchor.AddComponent<IceSpikeFx>();
        }

        /// <summary>
        /// Moves its object between two points over a fixed time, with a wobble that dies away,
        /// then removes the object.
        /// </summary>
        private class Flight : MonoBehaviour
        {
            private Vector3 from;
            private Vector3 to;
            private float duration;
            private float time;

            public void Setup(Vector3 a, Vector3 b, float seconds)
            {
                from = a;
                to = b;
                duration = seconds;
            }

            private void Update()
            {
                time += Time.deltaTime;
                // Example with duration 4: at 2 s t is 0.5 and SmoothStep gives 0.5, so the swarm
                // is halfway and the wobble amplitude is 0.6·0.5 = 0.3. At arrival the wobble is
                // zero, so the swarm ends exactly on the target.
                float t = Mathf.Clamp01(time / duration);
                Vector3 wobble = new Vector3(Mathf.Sin(time * 3f), Mathf.Sin(time * 5f) * 0.5f,
                    Mathf.Cos(time * 4f)) * 0.6f * (1f - t);
                transform.position = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t)) + wobble;
                if (t >= 1f)
                {
                    // Disabling stops further updates during the 0.1 s before the object is
                    // destroyed.
                    Object.Destroy(gameObject, 0.1f);
                    enabled = false;
                }
            }
        }

        /// <summary>
        /// Grows the spike over 0.9 s, then lights one crack every 0.4 s. At SpikeShatterTime it
        /// spawns debris and destroys the anchor with everything under it.
        /// </summary>
        private class IceSpikeFx : MonoBehaviour
        {
            private const string SpikePrefab = "caverock_ice_stalagmite";
            private const string BreakPrefab = "caverock_ice_stalagmite_destruction";
            private const float GrowTime = 0.9f;
            private GameObject spike;
            private Bounds bounds;
            private LineRenderer[] cracks;
            private float time;
            private bool shattered;

            private void Start()
            {
                // Falls back to a plain translucent cube when the stalagmite prefab cannot be
                // found.
                spike = PrefabVisuals.Copy(SpikePrefab, transform);
                if (spike == null)
                {
                    spike = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Object.DestroyImmediate(spike.GetComponent<Collider>());
                    spike.transform.SetParent(transform, false);
                    spike.transform.localScale = new Vector3(0.9f, 4f, 0.9f);
                    spike.GetComponent<MeshRenderer>().sharedMaterial = new Material(Combat.LineMaterial)
                    {
                        color = new Color(0.7f, 0.88f, 1f, 0.85f)
                    };
                }
                spike.transform.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                // The bounds are measured before the spike is squashed below, so crack heights and
                // radii use its full size.
                bounds = PrefabVisuals.RendererBounds(spike);
                // Cracks that spread across the ice once it has grown.
                cracks = new LineRenderer[7];
                for (int i = 0; i < cracks.Length; i++)
                {
                    LineRenderer line = Combat.CreateLine(transform, "ice_crack", 7);
                    line.startWidth = 0.04f;
                    line.endWidth = 0.015f;
                    line.startColor = line.endColor = new Color(0.85f, 0.95f, 1f, 0.9f);
                    line.enabled = false;
                    cracks[i] = line;
                }
                Light glow = gameObject.AddComponent<Light>();
                glow.color = new Color(0.6f, 0.85f, 1f);
                glow.range = 6f;
                glow.intensity = 1.2f;
                // Starts flattened to 1% height; Update grows it from here.
                spike.transform.localScale = new Vector3(1f, 0.01f, 1f);
            }

            private void Update()
            {
                time += Time.deltaTime;
                float grow = Mathf.Clamp01(time / GrowTime);
                // Bursts up out of the ground, settling a tick past full size.
                float eased = grow < 1f ? 1f - Mathf.Pow(1f - grow, 3f) *
                    (1f - 2.2f * grow) : 1f;
                spike.transform.localScale = new Vector3(1f, Mathf.Max(0.01f, eased), 1f);
                // One crack per 0.4 s after growth: the first at 1.3 s, the seventh at 3.7 s, all
                // before the 4 s shatter. Each crack is placed only once, when first enabled.
                int lit = Mathf.Clamp(Mathf.FloorToInt((time - GrowTime) / 0.4f), 0, cracks.Length);
                for (int i = 0; i < cracks.Length; i++)
                {
                    if (i < lit && !cracks[i].enabled)
                    {
                        // Each crack starts at a random height between 15% and 80% of the spike,
                        // at 0.55 of its wider horizontal extent, in a random direction.
                        float height = bounds.size.y * Random.Range(0.15f, 0.8f);
                        float radial = Mathf.Max(bounds.extents.x, bounds.extents.z) * 0.55f;
                        Vector3 outward = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * radial;
                        Vector3 from = transform.position + Vector3.up * height + outward;
                        for (int p = 0; p < 7; p++)
                        {
                            // The seven points climb 0.16 apart, from 0.48 below the start to 0.48
                            // above it. Each step drifts outward by 2% of the radial offset and
                            // jitters by up to 0.08.
                            cracks[i].SetPosition(p, from + Random.insideUnitSphere * 0.08f +
                                                     Vector3.up * (p * 0.16f - 0.48f) + outward * (p * 0.02f));
                        }
                        cracks[i].enabled = true;
                    }
                }
                // The flag keeps the shatter from repeating in later frames before the destroy
                // takes effect.
                if (!shattered && time >= SpikeShatterTime)
                {
                    shattered = true;
                    PrefabVisuals.Debris(BreakPrefab, transform.position, spike.transform.rotation,
                        Vector3.one, 6f);
                    CameraShake.Add(transform.position, 20f, 0.4f);
                    Object.Destroy(gameObject);
                }
            }
        }
    }
}
