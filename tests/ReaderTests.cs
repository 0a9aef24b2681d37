using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Tabotron.Composition;
using Tabotron.gui;
using Xunit;

namespace Tabotron.Tests
{
    public class ReaderTests
    {
        private static readonly string Samples = SessionTests.Samples;

        private static Song read(string sample)
        {
            return new SongFactory().readFile(Samples + sample);
        }

        /// <summary>
        /// Each note as "ms string fret dead bend", in time order.
        /// </summary>
        private static List<string> notesOf(AbstractInstrument instrument)
        {
            return instrument.getNoteEventMillis().SelectMany(ms => instrument.getNotesAtMillis(ms).Cast<FrettedNote>()
                .Select(n => ms + " " + n.String + " " + n.Fret + " " + (n.isMuted() ? "yes" : "no") + " " + (n.isBend() ? "yes" : "no"))).ToList();
        }

        private static void assertInstrumentsListed(string sample, params string[] names)
        {
            CheckedListBox instruments = (CheckedListBox)new SongSetup(Samples + sample).Controls["chklstInstruments"];
            Assert.Equal(names, instruments.Items.Cast<string>().ToArray());
            Assert.Equal(new int[] { 0, names.Length - 1 }, instruments.CheckedIndices.Cast<int>().ToArray());
        }

        [Theory]
        [InlineData("made/made_song.gp3")]
        [InlineData("made/made_song.gp4")]
        [InlineData("made/made_song.gp5")]
        [InlineData("made/made_song_v500.gp5")]
        public void aGuitarProSongListsItsTracksWithTheirNotesAtTheirTimes(string sample)
        {
            assertInstrumentsListed(sample, "Lead", "Bass", "Kit");
            Song song = read(sample);
            string expected = File.ReadAllText(Samples + "made/EXPECTED.txt");
            foreach (int track in new int[] { 0, 1 })
            {
                IEnumerable<string> rows = Regex.Matches(expected, @"^" + (track + 1) + @" \w+ +\d+ +(\d+) +(\d+) +(\d+) +(\w+) +(\w+)$", RegexOptions.Multiline)
                    .Cast<Match>().Select(m => string.Join(" ", m.Groups.Cast<Group>().Skip(1).Select(g => g.Value)));
                Assert.Equal(rows, notesOf(song.Instruments[track]));
            }
            Assert.Equal(new int[] { 6, 4 }, song.Instruments.OfType<FrettedInstrument>().Select(i => i.Strings));
            Assert.IsType<Drums>(song.Instruments[2]);
            Assert.Equal(8000, song.getSongLengthInMilliseconds());
            Assert.Equal(4, song.beatsAtMilliseconds[1500]);
            Assert.Equal(1, song.beatsAtMilliseconds[4000]);
            Assert.Equal(2, song.beatsAtMilliseconds[5000]);
        }

        [Fact]
        public void guitarProDurationsVoicesAndTies()
        {
            // a dotted quarter, an eighth triplet, 13 sixteenths in the time of 8
            List<long> durations = read("gp/Duration.gp3").Instruments[0].getNoteEventMillis().ToList();
            Assert.Contains(6750L, durations);
            Assert.Contains(8333L, durations);
            Assert.Contains(10154L, durations);
            // GP5's second voice starts at its measure's start too
            Assert.Equal(new string[] { "0 6 1 no no", "0 6 5 no no", "500 6 2 no no", "750 6 6 no no" }, notesOf(read("gp/Voices.gp5").Instruments[0]).Take(4));
            // a tie carries on the note before it
            Assert.Equal(new long[] { 0, 500, 1500, 2500 }, read("gp/Tie.gp5").Instruments[0].getNoteEventMillis().Take(4));
        }

        [Fact]
        public void aPowerTabSongListsItsGuitarsThenItsBassGuitars()
        {
            // the bass score's guitar comes with the class tag that the guitar score defined
            assertInstrumentsListed("ptb/guitars.ptb", "First Player", "Second Player", "Untitled");
            Assert.Equal(new int[] { 6, 7, 4 }, read("ptb/guitars.ptb").Instruments.Cast<FrettedInstrument>().Select(i => i.Strings));
        }

        [Fact]
        public void powerTabMeasuresTemposAndGuitarIns()
        {
            // multi-bar rests last their count of measures; the bass score's six make no difference
            Song song = read("ptb/merge_multibar_rests.ptb");
            Assert.Equal(new string[] { "0 1 3 no no", "2000 1 2 no no", "16000 1 1 no no" }, notesOf(song.Instruments[0]));
            Assert.Equal(22000, song.getSongLengthInMilliseconds());
            // 99 half notes a minute
            Assert.Equal(1212, read("ptb/tempo_markers.ptb").getSongLengthInMilliseconds());
            // the first staff's guitar plays its note; the second staff gets a guitar only later
            song = read("ptb/guitar_ins.ptb");
            Assert.Equal(new string[] { "0 1 0 no no" }, notesOf(song.Instruments[0]));
            Assert.Empty(notesOf(song.Instruments[1]).Concat(notesOf(song.Instruments[2])));
            // a tied note is no new note; a bend is marked
            Assert.Equal(new string[] { "0 2 15 no yes" }, notesOf(read("ptb/bends.ptb").Instruments[0]));
        }

        [Fact]
        public void everySampleReadsAndOtherFilesAreRefused()
        {
            foreach (string file in Directory.GetFiles(Samples + "gp").Concat(Directory.GetFiles(Samples + "ptb")).Where(f => !f.EndsWith(".md")))
            {
                Assert.NotEmpty(new SongFactory().readFile(file).Instruments);
            }
            string folder = SessionTests.newFolder();
            File.WriteAllBytes(folder + "old.gp3", new byte[] { 24 }.Concat("FICHIER GUITARE PRO v2.21".Select(c => (byte)c)).Concat(new byte[10]).ToArray());
            Assert.Contains("Unsupported Guitar Pro version", Assert.Throws<Exception>(() => new SongFactory().readFile(folder + "old.gp3")).Message);
            File.WriteAllBytes(folder + "old.ptb", new byte[] { 0x70, 0x74, 0x61, 0x62, 3, 0, 0 });
            Assert.Contains("version 3", Assert.Throws<Exception>(() => new SongFactory().readFile(folder + "old.ptb")).Message);
            File.WriteAllText(folder + "notes.txt", "");
            Assert.Contains("notes.txt", Assert.Throws<Exception>(() => new SongFactory().readFile(folder + "notes.txt")).Message);
        }
    }
}
