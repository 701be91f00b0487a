using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /**
     * Hold casts stop the character by switching its BaseAI off and zeroing its move
     * direction. Holds are counted per AI so overlapping casts can share one freeze; the AI
     * comes back on only when the last hold is released.
     */
    internal static class AIHold
    {
        /// <summary>Freeze with no timed release; paired with Release once a cast settles.</summary>
        public static void Acquire(Character character)
        {
            // A null character or one without a BaseAI is ignored, so no hold is counted for it.
            BaseAI ai = character != null ? character.GetBaseAI() : null;
            if (ai == null) return;
            // A missing entry leaves n at 0, so only the first hold switches the AI off.
            holds.TryGetValue(ai, out int n);
            holds[ai] = n + 1;
            if (n == 0)
            {
                ai.enabled = false;
                character.SetMoveDir(Vector3.zero);
            }
        }

        public static void Release(Character character)
        {
            BaseAI ai = character != null ? character.GetBaseAI() : null;
            // A release with no matching hold does nothing, so extra releases cannot drive the
            // count negative.
            if (ai == null || !holds.TryGetValue(ai, out int n)) return;
            // The last hold removes the entry before re-enabling, so a later Acquire starts again
            // from zero.
            if (n <= 1)
            {
                holds.Remove(ai);
                ai.enabled = true;
            }
            else holds[ai] = n - 1;
        }

        /** Freezes until the given number of seconds has elapsed. */
        public static void AcquireFor(Character character, float seconds)
        {
            Acquire(character);
            // The timed release runs on the plugin's coroutine host, not on the character.
            Plugin.Instance.StartCoroutine(ReleaseAfter(character, seconds));
        }

        private static IEnumerator ReleaseAfter(Character target, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Release(target);
        }

        /// <summary>
        /// Counts are keyed by the BaseAI instance, not by the character.
        /// </summary>
        private static readonly Dictionary<BaseAI, int> holds = new Dictionary<BaseAI, int>();
    }
}
