/*
 * Drives Kvasir's poetry book through Play's input helpers in five xUnit facts. ReadStone places a
 * box collider with a RuneStone before the eye, taps E and destroys it; BookWithThreeVerses gives
 * the book and repeats that in three directions. Verses come back as a string with one m per
 * verse, B opens the book only with enough of them, and each cast is checked by the shortened
 * string and by damage to a spawned enemy.
 */
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Kvasir's poetry book (KvasirBook, KvasirCasts, BookModel, BookPose, RuneLore, RuneBolt,
    // RuneBeamFx, RuneOrbFx, OrbBurst): rune stones write verses into it, B opens it, the attack
    // reads a rune, block holds the beam and the secondary attack gathers the orb.
    public class KvasirLoreBookTests
    {
        // A rune stone in front of the player, read with the use key, then taken away.
        internal static void ReadStone(Player player, Vector3 look)
        {
            // The look is set first so the use key aims along the same direction the stone is
            // placed in.
            player.SetLookDir(look);
            GameObject stone = new GameObject("runestone");
            // The stone sits 1.5 m from the eye along the look, inside a unit box collider.
            stone.transform.position = player.GetEyePoint() + look * 1.5f;
            stone.AddComponent<BoxCollider>().size = Vector3.one;
            stone.AddComponent<RuneStone>();
            Play.Tap(KeyCode.E);
            // Object.Destroy takes effect at the end of the frame, hence the extra frame before
            // another read.
            Object.Destroy(stone);
            Play.Frames(1);
        }

        // Kvasir with the book and three verses from three stones, looking ahead.
        internal static ItemDrop.ItemData BookWithThreeVerses(Player player)
        {
            ItemDrop.ItemData book = Play.Give(player, "KvasirPoetryBook");
            // Three directions, since the last fact shows two reads straight ahead give only one
            // verse.
            ReadStone(player, Vector3.right);
            ReadStone(player, Vector3.left);
            ReadStone(player, Vector3.forward);
            return book;
        }

        [Fact]
        public void StonesWriteVersesAndReadingOneFiresARuneThatHurtsTheEnemyAhead()
        {
            Player player = Play.Start("kvasir");
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 6f));
            float health = greydwarf.GetHealth();
            ItemDrop.ItemData book = BookWithThreeVerses(player);
            // Three verses read back as mmm.
            Assert.Equal("mmm", KvasirBook.Verses(book));

            Play.Tap(KeyCode.B);
            Assert.True(KvasirBook.Reading);
            Assert.NotNull(player.GetComponent<BookPose>().transform.Find("poetry_book_open"));
            Play.Seconds(0.5f);
            // One attack reads one verse, taking mmm to mm.
            Play.Tap(KeyCode.Mouse0);
            Play.Seconds(0.5f);

            Assert.Equal("mm", KvasirBook.Verses(book));
            Assert.True(greydwarf.GetHealth() < health);
            Assert.NotEmpty(Object.FindObjectsOfType<GhostAlly>());
        }

        [Fact]
        public void HoldingBlockWhileReadingBurnsTheEnemyAheadWithTheBeamAndSpendsTheVerses()
        {
            Player player = Play.Start("kvasir");
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 8f));
            float health = troll.GetHealth();
            ItemDrop.ItemData book = BookWithThreeVerses(player);

            Play.Tap(KeyCode.B);
            Play.Hold(KeyCode.Mouse1, 1.5f);
            Play.Seconds(3f);

            // Holding block for 1.5 s spends every verse, and the reading ends with the beam.
            Assert.Equal("", KvasirBook.Verses(book));
            Assert.False(KvasirCasts.Busy);
            Assert.False(KvasirBook.Reading);
            Assert.True(troll.GetHealth() < health);
        }

        [Fact]
        public void HoldingTheSecondaryAttackWhileReadingGathersVersesIntoAnOrbThatBurstsOnTheEnemy()
        {
            Player player = Play.Start("kvasir");
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 8f));
            float health = troll.GetHealth();
            ItemDrop.ItemData book = BookWithThreeVerses(player);

            Play.Tap(KeyCode.B);
            // Holding the secondary attack for 0.8 s gathers two of the three verses, leaving m.
            Play.Hold(KeyCode.Mouse2, 0.8f);
            Assert.Equal("m", KvasirBook.Verses(book));
            Play.Seconds(1f);

            Assert.NotNull(Object.FindObjectOfType<OrbBurst>());
            Assert.True(troll.GetHealth() < health);
        }

        [Fact]
        public void AnOrbReleaseThatReachesAReaderWhoNeverSawTheOrbStartLeavesTheBookInThePlainPose()
        {
            Player player = Play.Start("kvasir");
            BookWithThreeVerses(player);
            Play.Tap(KeyCode.B);

            // A release of one verse aimed level (pitch is sent offset by 90), with no start before it.
            KvasirAbilities.Broadcast(player, KvasirCasts.OrbReleaseBase + 1000 + 90, ZDOID.None);
            Play.Seconds(1f);

            // The plain pose keeps the open book 35 to 45 degrees off the player's forward, which
            // holds only if the lone release left no orb pose behind.
            Transform book = player.transform.Find("poetry_book_open");
            Assert.InRange(Vector3.Angle(book.forward, player.transform.forward), 35f, 45f);
        }

        [Fact]
        public void AStoneGivesOneVerseADayAndTheBookOpensOnlyWithThree()
        {
            Player player = Play.Start("kvasir");
            ItemDrop.ItemData book = Play.Give(player, "KvasirPoetryBook");
            ReadStone(player, Vector3.forward);
            ReadStone(player, Vector3.forward);
            // Two reads straight ahead give one verse and the stone_today message.
            Assert.Equal("m", KvasirBook.Verses(book));
            Assert.Contains(Loc.T("lad_book_stone_today"), player.m_messages);

            // A third stone brings the book to two verses, still below the minimum, so B opens
            // nothing.
            ReadStone(player, Vector3.right);
            Play.Tap(KeyCode.B);
            Assert.False(KvasirBook.Reading);
            // The message is built with the current count, 2, and the minimum.
            Assert.Contains(Loc.T("lad_book_too_few", 2, KvasirBook.MinChargesToRead), player.m_messages);
        }
    }
}
