using System.Collections.Generic;
using UnityEngine;
namespace LoreAccurateDemigods {
/// <summary>Publishes this client's mod version on the local player and tells the
/// player when another player runs a different one.</summary>
internal static class VersionCheck {
  private const string key = "opt_version";
  private const float every = 20f;
  private const float grace = 30f; // time a player gets to publish a version before counting as an old one
  private static float next;
  public static void Tick() {
    // Runs at most every 20 s of game time. next starts at 0, so the first call runs at once.
    if (Time.time < next || Player.m_localPlayer == null) return;
    next = Time.time + every;
    Player self = Player.m_localPlayer;
    ZNetView nview = KvasirDisguise.nview(self);
    if (nview == null || !nview.IsValid()) return;
    // Written only when it differs, so the ZDO is not changed on every pass. The version literal
    // here and below must match.
    if (nview.GetZDO().GetString(key, "") != "1.9.21") nview.GetZDO().Set(key, "1.9.21");
    present.Clear();
    foreach (Player other in Player.GetAllPlayers()) {
      ZNetView onto = KvasirDisguise.nview(other);
      long id = other.GetPlayerID();
      if (other == self || onto == null || !onto.IsValid() || id == 0) continue;
      present.Add(id);
      string told = onto.GetZDO().GetString(key, "");
      if (!firstSeen.TryGetValue(id, out float seen)) {
        firstSeen[id] = Time.time;
        seen = Time.time;
      }
      if (told.Length == 0 && Time.time - seen < grace) continue; // maybe still writing it
      // Reported once per player per value; a changed value is reported again.
      if (reported.TryGetValue(id, out string earlier) && earlier == told) continue;
      reported[id] = told;
      string find = told.Length > 0 ? told : Loc.T("lad_version_old");
      if (told == "1.9.21") {
        Debug.Log("[Lore Accurate Demigods] " + other.GetPlayerName() + " runs " + find + ", the same as this client");
      } else {
        self.Message(MessageHud.MessageType.Center, Loc.T("lad_version_mismatch", other.GetPlayerName(), find, "1.9.21"), 0, null, false);
        Debug.LogWarning("[Lore Accurate Demigods] " + other.GetPlayerName() + " runs " + find + ", this client 1.9.21");
      }
    }
    // Players missing from this pass are forgotten. On return they get a fresh grace period and a
    // new report.
    gone.Clear();
    foreach (long seen in firstSeen.Keys) if (!present.Contains(seen)) gone.Add(seen);
    foreach (long id in gone) {
      firstSeen.Remove(id);
      reported.Remove(id);
    }
  }
  private static readonly Dictionary<long, float> firstSeen = new Dictionary<long, float>();
  private static readonly Dictionary<long, string> reported = new Dictionary<long, string>();
  private static readonly HashSet<long> present = new HashSet<long>();
  private static readonly List<long> gone = new List<long>();
}}
