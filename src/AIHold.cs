/*
 * counts holds on each character's BaseAI so that overlapping effects can freeze it without
 * switching it back on early. The first Acquire disables the AI and clears its movement, and the
 * last Release enables it again. AcquireFor pairs an Acquire with a Release that a coroutine runs
 * after the given seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

// counted holds on a character's BaseAI: the first hold switches it off and the last release
// switches it back on, so overlapping holds cannot turn it back on too soon.
internal static class AIHold
{
    private static readonly Dictionary<BaseAI, int> holds = new Dictionary<BaseAI, int>();

    public static void Acquire(Character character)
    {
        var ai = character != null ? character.GetBaseAI() : null;
        if (ai == null) return;
        // a missing entry reads as 0, which marks the first hold.
        holds.TryGetValue(ai, out int n);
        holds[ai] = n + 1;
        if (n == 0)
        {
            ai.enabled = false;
            // the character's last move direction is cleared, since the disabled AI no longer
            // updates it.
            character.SetMoveDir(Vector3.zero);
        }
    }

    public static void Release(Character character)
    {
        var ai = character != null ? character.GetBaseAI() : null;
        // a release without a matching hold does nothing, so extra releases cannot push the count
        // below zero.
        if (ai == null || !holds.TryGetValue(ai, out int n)) return;
        if (n <= 1)
        {
            holds.Remove(ai);
            ai.enabled = true;
        }
        else holds[ai] = n - 1;
    }

    public static void AcquireFor(Character character, float seconds)
    {
        Acquire(character);
        // the release runs on the plugin's coroutine, so it fires whether or not the AI has other
        // holds.
        Plugin.Instance.StartCoroutine(ReleaseAfter(character, seconds));
    }

    private static IEnumerator ReleaseAfter(Character character, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        Release(character);
    }
}
