using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Everything attached to a victim of the slam: it lies flat, its AI stops, and Mjolnir rests
    // on its chest sparking. Every client builds its own, so it is local and decorative; only
    // the owner's simulation is pinned.
    internal class PinnedVictim : MonoBehaviour
    {
        /// <summary>
        /// Reaches Character's private m_body rigidbody.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Rigidbody> body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        const float FallStart = 0.45f;
        const float FallTime = 0.35f;

        /// <summary>
        /// Count of live components. It lets the damage patch skip the component lookup when
        /// nothing is pinned.
        /// </summary>
        public static int Active;

        /// <summary>
        /// -1 until the strike lands.
        /// </summary>
        float hitAt = -1f;

        /// <summary>
        /// -1 until the pin ends.
        /// </summary>
        float endAt = -1f;

        Character character;
        ZNetView view;
        Transform visual;
        Transform thor;
        Quaternion restRotation;
        Vector3 restPosition;
        Vector3 chestLocal;
        Vector3 chestRoot;
        Vector3 spot;
        float started;
        float lean;
        GameObject hammer;

        float nextSpark;

        float nextCheck;
        bool held;
        EffectList critEffects;

        public bool HasHammer
        {
            get { return hammer != null; }
        }

        public Vector3 HammerAt { get; private set; }

        // One per target; a second call reuses it.
        public static PinnedVictim Begin(Character character, Vector3 spot, Transform thor)
        {
            PinnedVictim v = character.GetComponent<PinnedVictim>();
            if (v == null)
            {
                v = character.gameObject.AddComponent<PinnedVictim>();
            }
            v.spot = spot;
            v.thor = thor;
            v.started = Time.time;
            v.endAt = -1f;
            return v;
        }

        void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            GameObject visualObject = character.GetVisual();
            visual = visualObject != null ? visualObject.transform : null;
            if (visual != null)
            {
                restRotation = visual.localRotation;
                restPosition = visual.localPosition;
                Vector3 center = character.GetCenterPoint();
                // Chest sits 20% of the centre's height above the centre. With the centre 1 m
                // above the root, the chest is at 1.2 m.
                Vector3 chest = center + Vector3.up * (center.y - transform.position.y) * 0.2f;
                chestLocal = visual.InverseTransformPoint(chest);
                // Stored in both spaces: Pose uses the root one for where the chest belongs and
                // the visual one for where it is now.
                chestRoot = transform.InverseTransformPoint(chest);
            }
            // held records the acquire, so OnDestroy releases exactly once.
            AIHold.Acquire(character);
            held = true;
            Active++;
            // No crit-hit effects on the victim while it is pinned; they come back in OnDestroy.
            critEffects = character.m_critHitEffects;
            character.m_critHitEffects = new EffectList();
        }

        // The strike landed. The hammer comes down onto the chest from here.
        public void Hit()
        {
            hitAt = Time.time;
            if (hammer == null)
            {
                hammer = MjolnirCopy.Make();
            }
            // First spark 0.4 s after the hit.
            nextSpark = Time.time + 0.4f;
        }

        // Lets go: the hammer goes at once and the body gets back up in LateUpdate.
        public void End()
        {
            // Later calls keep the first end time.
            if (endAt < 0f)
            {
                endAt = Time.time;
            }
            if (hammer != null)
            {
                Object.Destroy(hammer);
                hammer = null;
            }
        }

        // Before the hit the body is pulled to the spot, facing Thor; after it, it stays there.
        void FixedUpdate()
        {
            // Only the owner moves the body, and nothing is moved after End.
            if (endAt >= 0f || character == null || view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            Rigidbody rb = body(character);
            if (rb == null)
            {
                return;
            }
            if (hitAt < 0f)
            {
                // Pulled at 9 units a second.
                rb.position = Vector3.MoveTowards(rb.position, spot, 9f * Time.fixedDeltaTime);
                if (thor != null)
                {
                    Vector3 toThor = thor.position - rb.position;
                    toThor.y = 0f;
                    if (toThor.sqrMagnitude > 0.01f)
                    {
                        rb.rotation = Quaternion.LookRotation(toThor.normalized);
                    }
                }
            }
            else
            {
                rb.position = spot;
            }
            // Cleared every step so physics does not carry the body off the spot.
            rb.linearVelocity = Vector3.zero;
            character.SetMoveDir(Vector3.zero);
        }

        // Backstop: once a second, end the pin when the caster's claim on the victim is gone or
        // more than 6 s old.
        void Update()
        {
            if (endAt >= 0f || Time.time < nextCheck || view == null || !view.IsValid() || character is Player)
            {
                return;
            }
            nextCheck = Time.time + 1f;
            ZDO zdo = view.GetZDO();
            // DateTime ticks are 100 ns, so 60,000,000 is 6 s. The 2 s grace keeps a claim not yet
            // written from ending the pin at once.
            if ((zdo.GetZDOID("lad_pin_by").IsNone() || ZNet.instance.GetTime().Ticks - zdo.GetLong("lad_pin_t", 0L) > 60000000L)
                && Time.time - started > 2f)
            {
                if (view.IsOwner())
                {
                    // Only the owner clears the claim. Every client still ends its own copy.
                    zdo.Set("lad_pin_by", ZDOID.None);
                }
                End();
            }
        }

        void LateUpdate()
        {
            float now = Time.time;
            if (endAt >= 0f)
            {
                // Gets back up over 0.4 s, then the component goes.
                lean = Mathf.Max(0f, lean - Time.deltaTime / 0.4f);
                Pose();
                if (lean <= 0f)
                {
                    Object.Destroy(this);
                }
                return;
            }
            // Lean is 0 until 0.45 s after the start, then eases to 1 by 0.8 s.
            lean = Mathf.SmoothStep(0f, 1f, (now - started - FallStart) / FallTime);
            Pose();
            if (hammer == null || character == null || visual == null)
            {
                return;
            }
            float scale = Mathf.Max(0.25f, character.GetRadius());
            Vector3 chest = visual.TransformPoint(chestLocal) + Vector3.up * (scale * 0.45f);
            // The hammer drops the last quarter metre onto the chest.
            float fall = Mathf.Clamp01((now - hitAt) / 0.12f);
            // 0.25 above the chest at the hit, resting on it after 0.12 s. At 0.06 s it is 0.125
            // above.
            chest += Vector3.up * (0.25f * (1f - fall));
            // Head down, tilted a little, haft across the body.
            Quaternion tilt = Quaternion.AngleAxis(10f, transform.right) * Quaternion.FromToRotation(Vector3.up, Vector3.down);
            float length = MjolnirCopy.Length(hammer);
            Vector3 centre = chest + tilt * Vector3.down * length;
            hammer.transform.SetPositionAndRotation(centre, tilt * Quaternion.AngleAxis(transform.eulerAngles.y + 90f, Vector3.up));
            // This is the chest point, not the hammer's centre.
            HammerAt = chest;
            if (now >= nextSpark)
            {
                nextSpark = now + Random.Range(0.6f, 1.6f);
                Camera camera = Camera.main;
                // The schedule still advances, so a far victim checks again later instead of every
                // frame.
                if (camera != null && (camera.transform.position - chest).sqrMagnitude > 50f * 50f)
                {
                    return; // nobody there to see it, and the effect is not free
                }
                ThorMjolnirFx.Spark(chest + Random.insideUnitSphere * 0.25f, Random.Range(0.08f, 0.16f));
            }
        }

        void Pose()
        {
            if (visual == null || character == null)
            {
                return;
            }
            // Tipped back 82 degrees at full lean.
            visual.localRotation = restRotation * Quaternion.Euler(-82f * lean, 0f, 0f);
            visual.localPosition = restPosition;
            float radius = Mathf.Max(0.25f, character.GetRadius());
            // The chest keeps its place over the spot and is lowered toward the ground as the
            // body leans back.
            Vector3 chestWorld = transform.TransformPoint(chestRoot);
            // Lowered to 0.55 radius above the root at full lean.
            Vector3 downChest = new Vector3(chestWorld.x, transform.position.y + radius * 0.55f, chestWorld.z);
            Vector3 target = Vector3.Lerp(chestWorld, downChest, lean);
            // Shifts the visual so its chest point lands on the target after the rotation.
            visual.position += target - visual.TransformPoint(chestLocal);
        }

        void OnDestroy()
        {
            if (visual != null)
            {
                visual.localRotation = restRotation;
                visual.localPosition = restPosition;
            }
            if (hammer != null)
            {
                Object.Destroy(hammer);
            }
            if (held)
            {
                AIHold.Release(character);
            }
            if (character != null && critEffects != null)
            {
                character.m_critHitEffects = critEffects;
            }
            // Awake always increments, so this balances it.
            Active--;
        }

        // A pinned, staggering victim takes half damage.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Character_RPC_Damage_Patch
        {
            static void Prefix(Character __instance, HitData hit)
            {
                // Active is checked first as a cheap gate. Only pinned, staggering non-players
                // qualify; a 40-point hit becomes 20.
                if (Active > 0 && hit != null && !__instance.IsPlayer() && __instance.IsStaggering()
                    && __instance.GetComponent<PinnedVictim>() != null)
                {
                    hit.ApplyModifier(0.5f);
                }
            }
        }
    }
}
