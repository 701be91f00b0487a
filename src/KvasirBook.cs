/*
 * Stores a book's verses as a string with one letter per verse and spends them as the local
 * player's abilities. A RuneStone.Interact postfix appends a letter, and a Player.Update postfix
 * opens or closes reading on B. While reading, a SetControls prefix turns attack, block and
 * secondary attack into Fire or into KvasirCasts beam and orb casts, then blanks all movement and
 * combat input. The equip patches let own-slot items be equipped by their flag alone, outside the
 * trinket slot.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // The Poetry Book of Kvasir. Reading a rune stone while the book is equipped writes one verse
    // into it, lettered by the stone's biome, once per stone per day. Pressing B with at least three
    // verses opens the book: the attack reads the next verse (a biome verse also calls a ghost ally),
    // block holds a beam and the secondary attack gathers an orb.
    internal static class KvasirBook
    {
        /// <summary>
        /// Upper bound on stored verses: SetVerses cuts any longer string to this length, and the
        /// stone reader refuses to add a verse once it is reached.
        /// </summary>
        public const int MaxCharges = 10;
        public const int MinChargesToRead = 3;
        /// <summary>
        /// Integer count key that Verses reads only as a fallback; SetVerses removes it on every
        /// write.
        /// </summary>
        private const string ChargesKey = "opt_charges";
        /// <summary>
        /// Static, so one reading state serves the whole process; the patches here change it only
        /// for the local player.
        /// </summary>
        private static bool reading;
        /// <summary>
        /// Time.time before which Fire ignores the attack input.
        /// </summary>
        private static float nextShot;
        /// <summary>
        /// Reflection handles for the player's private trinket slot field and its TakeInput method,
        /// built once when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> trinket = AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_trinketItem");
        private static readonly System.Func<Player, bool> takeInput = AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

        private const string VersesKey = "opt_verses";
        private const char PlainVerse = 'v';
        private const char DraugrVerse = 'd';
        /// <summary>
        /// Per-stone keys are kept in the player's custom data, not the book's, so the daily limit
        /// follows the player across books.
        /// </summary>
        private const string StoneKeyPrefix = "opt_rune_";

        public const int RuneKindBase = 100000;
        /// <summary>
        /// Packs biome and pitch into one broadcast kind: biome times 1000, plus pitch shifted into
        /// 0..180 so the thousands digit stays the biome. Example: biome 2 at 30 degrees gives
        /// 100000 + 2000 + 120 = 102120.
        /// </summary>
        public static int RuneKind(int biome, float pitch)
        {
            return RuneKindBase + biome * 1000 + Mathf.Clamp(Mathf.RoundToInt(pitch) + 90, 0, 180);
        }

        // About 2.2 verses per second; a full book (10 verses) is a little over four seconds of fire.
        private const float ShotInterval = 0.45f;

        // Ghosts strike a little weaker than the man himself.
        private const float GhostDamageFactor = 0.85f;

        // One letter per biome index; index 0 is the plain verse.
        private const string BiomeLetters = "vmfshpian";
        private const float MaxPitchUp = 85f;
        private const float MaxPitchDown = 12f;

        public static bool Reading { get { return reading; } }

        /// <summary>
        /// Must run before any RuneTouch heal is routed; with no routed RPC instance it does
        /// nothing.
        /// </summary>
        public static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<ZDOID, float, float>(HealRpc, RPC_Heal);
        }

        /// <summary>
        /// Runs on each peer that receives the call; only the peer whose local player has the
        /// target ZDOID applies the health and stamina.
        /// </summary>
        private static void RPC_Heal(long sender, ZDOID target, float health, float stamina)
        {
            Player local = Player.m_localPlayer;
            if (local != null && local.GetZDOID() == target)
            {
                local.Heal(health, true);
                local.AddStamina(stamina);
            }
        }

        /// <summary>
        /// Checks the trinket slot first, then any inventory item flagged equipped, which covers
        /// books equipped through the own-slot patch below. Returns null for a null player or when
        /// no book is found.
        /// </summary>
        public static ItemDrop.ItemData EquippedBook(Player player)
        {
            if (player == null) return null;
            ItemDrop.ItemData t = trinket(player);
            if (GodItems.IsItem(t, "KvasirPoetryBook")) return t;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_equipped && GodItems.IsItem(item, "KvasirPoetryBook")) return item;
            return null;
        }

        public static int Charges(ItemDrop.ItemData book)
        {
            return Verses(book).Length;
        }

        /// <summary>
        /// A null book and an empty record both give an empty string, meaning no verses. When only
        /// the count key exists, it becomes that many plain verses clamped to 0..10, so "4" gives
        /// four plain letters; an unparseable count gives an empty string.
        /// </summary>
        internal static string Verses(ItemDrop.ItemData book)
        {
            if (book == null) return "";
            string verses;
            if (book.m_customData.TryGetValue(VersesKey, out verses)) return verses;
            string legacy;
            int count;
            if (book.m_customData.TryGetValue(ChargesKey, out legacy) && int.TryParse(legacy, out count))
                return new string(PlainVerse, Mathf.Clamp(count, 0, MaxCharges));
            return "";
        }

        /// <summary>
        /// Keeps only the first MaxCharges letters, and removing the count key makes Verses read
        /// the string from then on. Expects a non-null book.
        /// </summary>
        internal static void SetVerses(ItemDrop.ItemData book, string verses)
        {
            book.m_customData[VersesKey] = verses.Length > MaxCharges ? verses.Substring(0, MaxCharges) : verses;
            book.m_customData.Remove(ChargesKey);
        }

        // Each stone is remembered by its rounded position together with the world day it was read.
        private static void OnRuneStoneRead(Player player, RuneStone stone)
        {
            ItemDrop.ItemData book = EquippedBook(player);
            if (book == null) return;
            if (!Plugin.IsGod(player, "Kvasir")) return;
            if (EnvMan.instance == null) return;
            Vector3 position = stone.transform.position;
            // Height is ignored: a stone at (123.6, 40, -7.2) gets the suffix 124_-7.
            string key = StoneKeyPrefix + Mathf.RoundToInt(position.x) + "_" + Mathf.RoundToInt(position.z);
            int today = EnvMan.instance.GetDay();
            string text;
            int day;
            // A stored day at or past today means this stone already gave a verse today; an
            // unparseable value counts as unread.
            if (player.m_customData.TryGetValue(key, out text) && int.TryParse(text, out day) && day >= today)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_book_stone_today"));
                return;
            }
            string verses = Verses(book);
            // The day is recorded only after this check, so a stone refused for a full book can
            // still be read later that day once verses are spent.
            if (verses.Length >= MaxCharges)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_book_full"));
                return;
            }
            player.m_customData[key] = today.ToString();
            int biome = BiomeAt(position);
            // The letter comes from the stone's biome index; an unlisted biome gives index 0, the
            // plain verse.
            SetVerses(book, verses + BiomeLetters[biome]);
            string biomeName = biome > 0 ? " — " + Loc.T(RuneLore.Names[biome]) : "";
            RuneSound.Play(NorseDemigods.Resources.SfxEnchant, player.transform, 0.7f);
            RuneSound.Play(NorseDemigods.Resources.SfxHarpStrike1, player.transform, 0.5f, 1.1f);
            // verses still holds the count before the append, so adding 1 gives the new total.
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_book_new_verse", biomeName, verses.Length + 1, MaxCharges));
        }

        /// <summary>
        /// Maps the world generator's biome at a position to 1..8 for the eight listed biomes; any
        /// other biome, or no world generator, gives 0.
        /// </summary>
        private static int BiomeAt(Vector3 position)
        {
            if (WorldGenerator.instance == null) return 0;
            switch (WorldGenerator.instance.GetBiome(position))
            {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp: return 3;
                case Heightmap.Biome.Mountain: return 4;
                case Heightmap.Biome.Plains: return 5;
                case Heightmap.Biome.Mistlands: return 6;
                case Heightmap.Biome.AshLands: return 7;
                case Heightmap.Biome.DeepNorth: return 8;
                default: return 0;
            }
        }

        /// <summary>
        /// Reverses the biome letters: IndexOf returns 0 for the plain letter and -1 for an unknown
        /// one, and both end as 0. The draugr letter is not in BiomeLetters and maps to 3 directly.
        /// </summary>
        private static int VerseBiome(char letter)
        {
            if (letter == PlainVerse) return 0;
            if (letter == DraugrVerse) return 3;
            int index = BiomeLetters.IndexOf(letter);
            return index > 0 ? index : 0;
        }

        private const string HealRpc = "LAD_RuneHeal";

        // The book is held, reading, and turns with the caster.
        internal static void FaceCamera(Player player)
        {
            // Flattening the look direction keeps the body upright; a near-vertical look leaves
            // almost no horizontal part, and the early return avoids LookRotation of a zero
            // vector.
            Vector3 forward = player.GetLookDir();
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f) return;
            Quaternion rotation = Quaternion.LookRotation(forward.normalized);
            // Setting both the transform and the rigidbody rotation keeps the physics body from
            // turning the player back.
            player.transform.rotation = rotation;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null) body.rotation = rotation;
        }

        // -12° to 85°, taken from the caster's look direction.
        internal static float AimPitch(Player player)
        {
            // The y of the look direction is the sine of the pitch, and the clamp keeps Asin
            // defined. Example: y = 0.5 gives 30 degrees, while y = -0.5 gives -30, which is
            // clamped to -12.
            float sin = Mathf.Clamp(player.GetLookDir().y, -1f, 1f);
            return Mathf.Clamp(Mathf.Asin(sin) * Mathf.Rad2Deg, -MaxPitchDown, MaxPitchUp);
        }

        /// <summary>
        /// The order matters: a dead or bookless player is stopped first, then the camera is faced
        /// and any running cast advanced, and only then is B handled.
        /// </summary>
        private static void Update(Player player)
        {
            if (reading && (player.IsDead() || EquippedBook(player) == null)) Stop(player);
            if (reading) FaceCamera(player);
            if (reading && KvasirCasts.Busy) KvasirCasts.Update(player);
            // B does nothing while TakeInput returns false.
            if (!Input.GetKeyDown(KeyCode.B) || !takeInput(player)) return;
            if (reading)
            {
                // A cast in progress is not interrupted by closing the book.
                if (KvasirCasts.Busy) return;
                Stop(player);
                return;
            }
            ItemDrop.ItemData book = EquippedBook(player);
            if (book == null || !Plugin.IsGod(player, "Kvasir")) return;
            // Reading cannot start while any of these three other abilities is active.
            if (KvasirClimb.Active || KvasirSkyArrow.Active || KvasirGator.Active) return;
            int charges = Charges(book);
            if (charges < MinChargesToRead)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_book_too_few", charges, MinChargesToRead));
                return;
            }
            reading = true;
            // No verse can be read sooner than 0.4 seconds after opening.
            nextShot = Time.time + 0.4f;
            // Broadcasts kind 14 when reading starts; Stop broadcasts 15.
            KvasirAbilities.Broadcast(player, 14, ZDOID.None);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_book_reading"));
        }

        /// <summary>
        /// Aborts any beam or orb before clearing the flag, so their effects are turned off in the
        /// same call.
        /// </summary>
        internal static void Stop(Player player)
        {
            KvasirCasts.Abort(player);
            reading = false;
            KvasirAbilities.Broadcast(player, 15, ZDOID.None);
        }

        /// <summary>
        /// Called from the SetControls prefix while attack is held; the nextShot gate limits it to
        /// one verse per ShotInterval.
        /// </summary>
        private static void Fire(Player player)
        {
            ItemDrop.ItemData book = EquippedBook(player);
            string verses = Verses(book);
            if (book == null || verses.Length == 0 || Time.time < nextShot) return;
            nextShot = Time.time + ShotInterval;
            int biome = VerseBiome(verses[0]);
            // The room check comes before the verse is removed, so a refused summon keeps the
            // verse; nextShot has already advanced, so the message repeats at most once per
            // interval.
            if (!GhostAlly.HasRoom(biome))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_book_ghosts"));
                return;
            }
            SetVerses(book, verses.Substring(1));
            // A plain verse (biome 0) is broadcast with the current pitch but summons no ghost.
            KvasirAbilities.Broadcast(player, RuneKind(biome, AimPitch(player)), ZDOID.None);
            if (biome > 0) GhostAlly.Summon(player, biome);
            // Closes the book once its last verse has been read.
            if (verses.Length - 1 <= 0) Stop(player);
        }

        /// <summary>
        /// Enemies take spirit damage and stagger from the settings. A friendly player is healed
        /// through the routed RPC on its owner's peer, and a tamed creature is healed directly; any
        /// other target is left alone.
        /// </summary>
        public static void RuneTouch(Player caster, Character target)
        {
            if (BaseAI.IsEnemy(caster, target))
            {
                HitData.DamageTypes spirit = new HitData.DamageTypes { m_spirit = Plugin.RuneDamage.Value };
                Combat.Hit(caster, target, spirit, 10f, Plugin.RuneStunTime.Value);
            }
            else if (target is Player friend)
                ZRoutedRpc.instance?.InvokeRoutedRPC(friend.GetOwner(), HealRpc, friend.GetZDOID(), Plugin.RuneHeal.Value, Plugin.RuneStamina.Value);
            else if (target.IsTamed())
                target.Heal(Plugin.RuneHeal.Value, true);
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Character_Damage_Patch
        {
            private static void Prefix(HitData hit)
            {
                // AnySummoned is checked first so GetAttacker is skipped when no ghost exists.
                Character attacker = GhostAlly.AnySummoned ? hit?.GetAttacker() : null;
                // Scales every damage type of a ghost's hit by 0.85 times the balance setting;
                // with balance 1, a 100-damage hit becomes 85.
                if (attacker != null && attacker.GetComponent<GhostAlly>() != null) hit.m_damage.Modify(GhostDamageFactor * Plugin.Balance);
            }
        }

        [HarmonyPatch(typeof(RuneStone), "Interact")]
        private static class RuneStone_Interact_Patch
        {
            private static void Postfix(RuneStone __instance, Humanoid character, bool hold)
            {
                // Only a tap, not a hold, by the local player writes a verse, and it runs after
                // the original Interact.
                if (!hold && character == Player.m_localPlayer) OnRuneStoneRead((Player)character, __instance);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Cheap exit for frames where the book is closed and B was not pressed.
                if (!reading && !Input.GetKeyDown(KeyCode.B)) return;
                Update(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_Patch
        {
            /// <summary>
            /// Runs before other prefixes, so later ones already see the blanked input.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, ref Vector3 movedir,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold, ref bool jump, ref bool dodge, ref bool run)
            {
                if (!reading || __instance != Player.m_localPlayer) return;
                // The hold flags are refreshed on every control frame, so KvasirCasts sees a
                // release as soon as the button goes up.
                KvasirCasts.BeamHeld = block || blockHold;
                KvasirCasts.OrbHeld = secondaryAttack || secondaryAttackHold;
                // At most one action starts per frame, with attack first, then beam, then orb;
                // none starts while a cast runs.
                if (!KvasirCasts.Busy)
                {
                    if (attack || attackHold) Fire(__instance);
                    else if (KvasirCasts.BeamHeld) KvasirCasts.StartBeam(__instance);
                    else if (KvasirCasts.OrbHeld) KvasirCasts.StartOrb(__instance);
                }
                // While reading, all movement and normal combat input is cleared, so the player
                // stands still and only the book's actions happen.
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = dodge = run = false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class ItemData_GetTooltip_Patch
        {
            // Appends the verse count and one colored line per verse, numbered from 1, using the
            // biome's RuneLore color and name or the plain verse label.
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (!GodItems.IsItem(item, "KvasirPoetryBook")) return;
                string verses = Verses(item);
                __result += "\n\n" + Loc.T("lad_book_verses", verses.Length, MaxCharges);
                for (int i = 0; i < verses.Length; i++)
                {
                    int biome = VerseBiome(verses[i]);
                    string hex = ColorUtility.ToHtmlStringRGB(RuneLore.ColorA[biome]);
                    __result += string.Format("\n  {0}. <color=#{1}>{2}</color>", i + 1, hex, Loc.T(biome > 0 ? RuneLore.Names[biome] : "lad_verse_plain"));
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Humanoid_EquipItem_Patch
        {
            /// <summary>
            /// Replaces EquipItem for own-slot items on a player. The item leaves the trinket slot
            /// if it was there, and other equipped items with the same drop prefab are unequipped.
            /// Returning false skips the original, with __result set to true.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!GodItems.OwnSlot(item) || !(__instance is Player player)) return true;
                if (trinket(player) == item) trinket(player) = null;
                foreach (ItemDrop.ItemData other in player.GetInventory().GetAllItems())
                    if (other != item && other.m_equipped && other.m_dropPrefab == item.m_dropPrefab) other.m_equipped = false;
                item.m_equipped = true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class Humanoid_UnequipItem_Patch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Same own-slot handling for unequip: the flag is cleared without running the
                // original, and unequipping the book during a read closes it.
                if (item == null || !GodItems.OwnSlot(item) || !(__instance is Player player)) return true;
                if (trinket(player) == item) trinket(player) = null;
                item.m_equipped = false;
                if (reading && player == Player.m_localPlayer && GodItems.IsItem(item, "KvasirPoetryBook")) Stop(player);
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
        private static class Humanoid_IsItemEquiped_Patch
        {
            private static void Postfix(ItemDrop.ItemData item, ref bool __result)
            {
                // Reports an own-slot item with m_equipped set as equipped even when the original
                // check returned false.
                if (!__result && item != null && item.m_equipped && GodItems.OwnSlot(item)) __result = true;
            }
        }
    }
}
