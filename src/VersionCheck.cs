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
    // Written only when it differs, so the ZDO is not changed on every pass.
    if (nview.GetZDO().GetString(key, "") != Plugin.Version) nview.GetZDO().Set(key, Plugin.Version);
    present.Clear();
    foreach (Player other in Player.GetAllPlayers()) {
      ZNetView otherView = KvasirDisguise.nview(other);
      long id = other.GetPlayerID();
      if (other == self || otherView == null || !otherView.IsValid() || id == 0) continue;
      present.Add(id);
      string told = otherView.GetZDO().GetString(key, "");
      if (!firstSeen.TryGetValue(id, out float seen)) {
        firstSeen[id] = Time.time;
        seen = Time.time;
      }
      if (told.Length == 0 && Time.time - seen < grace) continue; // maybe still writing it
      // Reported once per player per value; a changed value is reported again.
      if (reported.TryGetValue(id, out string earlier) && earlier == told) continue;
      reported[id] = told;
      string theirVersion = told.Length > 0 ? told : Loc.T("lad_version_old");
      if (told == Plugin.Version) {
        Debug.Log("[Lore Accurate Demigods] " + other.GetPlayerName() + " runs " + theirVersion + ", the same as this client");
      } else {
        self.Message(MessageHud.MessageType.Center, Loc.T("lad_version_mismatch", other.GetPlayerName(), theirVersion, Plugin.Version), 0, null, false);
        Debug.LogWarning("[Lore Accurate Demigods] " + other.GetPlayerName() + " runs " + theirVersion + ", this client " + Plugin.Version);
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
