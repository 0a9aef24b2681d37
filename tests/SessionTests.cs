/*
 * xUnit tests for the song-choosing form, loading of TOT files and the SongPhase play session,
 * reaching private fields and methods through reflection. Helpers make fresh temp folders, build
 * one-guitar songs in memory, and start sessions from a TOT file that points at a sample tab and
 * an MP3 beside the test binaries. Tests that run the window send keys from a second thread, which
 * the window's own thread then handles. Several tests change the shared Settings.Default, so the
 * assembly attribute below runs the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SlimDX;
using SlimDX.Direct3D9;
using SlimDX.DirectInput;
using Tabotron.Composition;
using Tabotron.gui;
using Tabotron.gui.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tabotron.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// The relative part climbs five directories from the test output folder; GetFullPath turns
        /// it into an absolute path that still ends in a separator, so file names can be appended
        /// directly.
        /// </summary>
        internal static readonly string Samples = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../shared/samples/"));

        /// <summary>
        /// Only instance fields that GetField finds on the runtime type are read; a wrong name
        /// gives a null FieldInfo and so a NullReferenceException rather than a null value.
        /// </summary>
        internal static object field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        internal static string newFolder()
        {
            // A new GUID names each folder, so tests never see each other's files, and the
            // trailing separator lets callers concatenate file names.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Every note goes to the single six-string instrument through addNote(0, ...), and two
        /// beat marks, numbered 1 at 0 ms and 2 at 250 ms, give the board a first beat and a later
        /// beat to paint.
        /// </summary>
        private static Song songOf(long lengthMillis, params FrettedNote[] notes)
        {
            Song song = new Song() { m_songLengthMillis = lengthMillis };
            FrettedInstrument guitar = new FrettedInstrument() { Name = "Lead", Strings = 6 };
            foreach (FrettedNote note in notes)
            {
                guitar.addNote(0, note);
            }
            song.Instruments.Add(guitar);
            song.beatsAtMilliseconds[0] = 1;
            song.beatsAtMilliseconds[250] = 2;
            return song;
        }

        [Fact]
        public void chooseSongListsTheRememberedFolderGroupedByExtension()
        {
            string folder = newFolder();
            // The .txt file must be left out, and the expected order groups tot, ptb, gp3, gp4 and
            // gp5 in that order rather than sorting all names together.
            foreach (string name in new string[] { "b.gp5", "a.ptb", "c.tot", "d.gp3", "e.gp4", "f.txt" })
            {
                File.WriteAllText(folder + name, "");
            }
            Settings.Default.PtbDirectory = folder;
            ListBox files = (ListBox)new ChooseSong().Controls["lstFiles"];
            Assert.Equal(new string[] { "c.tot", "a.ptb", "d.gp3", "e.gp4", "b.gp5" }, files.Items.Cast<string>().ToArray());

            // A remembered folder that does not exist yields an empty list instead of an
            // exception.
            Settings.Default.PtbDirectory = folder + "missing" + Path.DirectorySeparatorChar;
            Assert.Empty(((ListBox)new ChooseSong().Controls["lstFiles"]).Items);
            // Reload discards the unsaved folder changes so later tests see the stored settings.
            Settings.Default.Reload();
        }

        [Fact]
        public void aTotWhoseMp3IsMissingFailsTheLoad()
        {
            string tot = newFolder() + "song.tot";
            File.WriteAllText(tot, "tab_file=" + Samples + "made/made_song.gp5\nmp3=missing.mp3\n");
            // Assert.Throws matches the exact type, so a subclass of Exception would fail this
            // test.
            Exception e = Assert.Throws<Exception>(() => new SongSetup(tot));
            Assert.Equal("MP3 file specified in TOT file not found", e.Message);
        }

        [Fact]
        public void aSessionPaintsEachNoteOnItsStringWithItsFretAndEndsByItself()
        {
            Settings.Default.ScreenOrientation = "V";
            Song song = songOf(500, new FrettedNote(1, 5, false, false), new FrettedNote(6, 7, false, false),
                new FrettedNote(3, 9, true, false), new FrettedNote(4, 2, false, true));
            // The second argument is the speed, as sessionOf shows; here the 500 ms song plays at
            // 4.
            SongPhase phase = new SongPhase(song.Instruments.ToArray(), 4, song, true);
            NoteTextures textures = (NoteTextures)field(phase, "fretTextures");
            Dictionary<Texture, List<float>> drawnAt = new Dictionary<Texture, List<float>>();
            List<Color4> colours = new List<Color4>();
            // Draws with no texture are treated as the coloured lines and only their colour is
            // kept; textured draws record their horizontal centre under that texture.
            phase.Device.SubsetDrawn += (texture, colour, centre) =>
            {
                if (texture == null)
                {
                    colours.Add(colour);
                    return;
                }
                if (!drawnAt.ContainsKey(texture)) drawnAt[texture] = new List<float>();
                drawnAt[texture].Add(centre.X);
            };
            phase.Run();

            // Run returns on its own once the song is over and leaves Device null.
            Assert.Null(phase.Device);
            // string 1 and string 6 lie on either side of the board's middle, the window's centre at 400
            Assert.All(drawnAt[textures.getFretTexture(5)], x => Assert.True(x < 400));
            Assert.All(drawnAt[textures.getFretTexture(7)], x => Assert.True(x > 400));
            // The note built with its third flag set is drawn with the -1 texture, and the one
            // with its fourth flag set with the bend texture for fret 2, so neither fret 9 nor
            // plain fret 2 may appear.
            Assert.NotEmpty(drawnAt[textures.getFretTexture(-1)]);
            Assert.NotEmpty(drawnAt[textures.getBendFretTexture(2)]);
            Assert.False(drawnAt.ContainsKey(textures.getFretTexture(9)) || drawnAt.ContainsKey(textures.getFretTexture(2)));
            // the first beat of a measure brighter than the others
            Assert.Contains(colours, c => c.Red == 1 && c.Green == 0);
            Assert.Contains(colours, c => c.Red == 0.5f && c.Green == 0);
            // every note has passed the now bar
            Assert.False(((List<AbstractInstrumentDisplay>)field(phase, "fbList"))[0].hasMoreNotes());
        }

        /// <summary>
        /// OnKeyDown and OnKeyUp are protected, hence reflection, and BeginInvoke runs them on the
        /// window's thread; the 300 ms pause gives the session loop time to act before the next
        /// key.
        /// </summary>
        private static void key(Control window, string handler, Keys key)
        {
            window.BeginInvoke((Action)(() => typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { new KeyEventArgs(key) })));
            Thread.Sleep(300);
        }

        [Fact]
        public void escapeEndsTheSessionAndTheViewThatHSwitchedIsRemembered()
        {
            Settings.Default.ScreenOrientation = "V";
            Song song = songOf(60000, new FrettedNote(1, 5, false, false));
            SongPhase phase = new SongPhase(song.Instruments.ToArray(), 1, song, true);
            new Thread(() =>
            {
                // The delay lets Run create and show the window before keys are sent.
                Thread.Sleep(500);
                key(phase.Window, "OnKeyDown", Keys.H);
                key(phase.Window, "OnKeyUp", Keys.H);
                key(phase.Window, "OnKeyDown", Keys.Escape);
            }).Start();
            DateTime start = DateTime.Now;
            phase.Run();

            // Ending far sooner than the 60 s song shows Escape, not the song's end, closed the
            // session.
            Assert.True((DateTime.Now - start).TotalSeconds < 30);
            // One H press switched V to H and the session stored it in the settings.
            Assert.Equal("H", Settings.Default.ScreenOrientation);
        }

        [Fact]
        public void songTimeKeepsToTheClockThroughShortFramesAndASeek()
        {
            Song song = songOf(60000, new FrettedNote(1, 5, false, false));
            SongPhase phase = new SongPhase(song.Instruments.ToArray(), 1, song, true);
            // frames shorter than a millisecond still add up
            phase.Update();
            DateTime start = DateTime.Now;
            while ((DateTime.Now - start).TotalMilliseconds < 200)
            {
                phase.Update();
            }
            long before = (long)field(phase, "elapsedSongMillis");
            // Song time begins near -4000 ms; about 200 ms of sub-millisecond frames must add to
            // about -3800, within 10 ms, rather than being lost to rounding.
            Assert.InRange(before, -3810, -3790);
            // a held Left moves 500 ms a frame, and the time it was held is not added on release
            MethodInfo keyPressed = typeof(SongPhase).GetMethod("keyPressed", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo keyReleased = typeof(SongPhase).GetMethod("keyReleased", BindingFlags.NonPublic | BindingFlags.Instance);
            keyPressed.Invoke(phase, new object[] { Key.LeftArrow });
            phase.Update();
            Thread.Sleep(1000);
            keyReleased.Invoke(phase, new object[] { Key.LeftArrow });
            phase.Update();
            // One frame with Left held moves back 500 ms; the 1000 ms sleep while held must not be
            // added when Left is released.
            Assert.InRange((long)field(phase, "elapsedSongMillis") - before, -510, -490);
            // Run was never called, so the session is disposed here.
            phase.Dispose();
        }

        private static SongPhase sessionOf(string tot)
        {
            // as SongSetup.runGame starts it, with the first and last instruments checked
            SongSetup setup = new SongSetup(tot);
            Song song = (Song)field(setup, "m_song");
            AbstractInstrument[] instruments = { song.Instruments[0], song.Instruments[1] };
            // Speed, MP3 path and lead-in are read from the private fields SongSetup filled while
            // parsing the TOT.
            return new SongPhase(instruments, (float)field(setup, "m_speed"), song, (string)field(setup, "m_mp3File"), (int)field(setup, "m_mp3LeadIn"), true);
        }

        private static string totFor(int leadInMillis)
        {
            string tot = newFolder() + "song.tot";
            // speed_adjust is written with a period, which the culture test relies on.
            File.WriteAllText(tot, "tab_file=" + Samples + "made/made_song.gp5\nmp3=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eight_seconds.mp3") + "\nlead_in_milliseconds=" + leadInMillis + "\nspeed_adjust=2.0\n");
            return tot;
        }

        [Fact]
        public void anMp3FromATotDrivesSongTimeToTheEnd()
        {
            SongPhase phase = sessionOf(totFor(1000));
            // a pause and resume before the MP3 has played as long as its lead-in
            new Thread(() =>
            {
                while ((long)field(phase, "elapsedMp3Millis") == 0) Thread.Sleep(10);
                key(phase.Window, "OnKeyDown", Keys.Space);
                key(phase.Window, "OnKeyUp", Keys.Space);
                key(phase.Window, "OnKeyDown", Keys.Space);
                key(phase.Window, "OnKeyUp", Keys.Space);
                // If the song has not ended within 20 s, Escape ends it so the test cannot hang;
                // the background thread does not keep the process alive.
                Thread.Sleep(20000);
                if (!phase.Window.IsDisposed) key(phase.Window, "OnKeyDown", Keys.Escape);
            }) { IsBackground = true }.Start();
            phase.Run();
            long mp3Millis = (long)field(phase, "elapsedMp3Millis");
            Assert.True(mp3Millis > 0);
            // After the eight-second MP3, converted song time must pass 8000 ms.
            Assert.True(phase.mp3MillisToSongMillies(mp3Millis) > 8000);
            // Song time must equal the converted MP3 time exactly, showing the MP3 clock drives
            // it.
            Assert.Equal(phase.mp3MillisToSongMillies(mp3Millis), (long)field(phase, "elapsedSongMillis"));
        }

        [Fact]
        public void aLeadInLongerThanFourSecondsStartsSongTimeAtTheMp3sStart()
        {
            // read where a comma is the decimal separator
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE a comma is the decimal separator, yet "2.0" must still read as 2.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            SongPhase phase = sessionOf(totFor(6000));
            // The culture is restored straight after loading so other tests are unaffected.
            Thread.CurrentThread.CurrentCulture = culture;
            // A 6000 ms lead-in makes song time start at -6000 instead of the usual start near
            // -4000.
            Assert.Equal(-6000L, (long)field(phase, "elapsedSongMillis"));
            Assert.Equal(2f, (float)field(phase, "speed"));
            phase.Dispose();
        }
    }
}
