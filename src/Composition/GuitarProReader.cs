/*
 * Parses a Guitar Pro file front to back with one BinaryReader: the version string, the song
 * header up to its tempo, the measure headers, the tracks, then each measure's beats track by
 * track. Most fields are skipped by size, so each skip has to match the layout of the detected
 * version, or every later read is misaligned. The instance fields carry the open reader, the
 * numeric version and the timeline between the helpers, so they hold the state of a single
 * readFile call. Measures, notes and tempo changes go to a SongTimeline, placed in ticks, and the
 * timeline is finished before the song is returned.
 */
using System;
using System.IO;
using System.Text;

namespace Tabotron.Composition
{
    /// <summary>
    /// Reads Guitar Pro 3, 4 and 5 files (5.00 and 5.10). Measures play in written order: repeats
    /// and alternate endings are not unfolded.
    /// </summary>
    class GuitarProReader
    {
        /// <summary>
        /// Set by readFile's using block and read by every helper. It is disposed when readFile
        /// returns.
        /// </summary>
        private BinaryReader m_in;
        /// <summary>
        /// 300, 400, 500 or 510.
        /// </summary>
        private int m_version;
        /// <summary>
        /// Created once the header tempo is known. It receives every measure, note and tempo change
        /// after that.
        /// </summary>
        private SongTimeline m_timeline;

        public Song readFile(String fileName)
        {
            // The stream position is the only parse state. Each helper moves it forward by reading
            // or seeking.
            using (m_in = new BinaryReader(File.OpenRead(fileName)))
            {
                // readFixedString reads a length byte and 30 bytes, then cuts the text to that
                // length, so the switch compares the version text without its padding.
                string version = readFixedString(30);
                switch (version)
                {
                    case "FICHIER GUITAR PRO v3.00": m_version = 300; break;
                    case "FICHIER GUITAR PRO v4.00":
                    case "FICHIER GUITAR PRO v4.06":
                    case "FICHIER GUITAR PRO L4.06": m_version = 400; break;
                    case "FICHIER GUITAR PRO v5.00": m_version = 500; break;
                    case "FICHIER GUITAR PRO v5.10": m_version = 510; break;
                    default: throw new Exception("Unsupported Guitar Pro version \"" + version + "\" in " + fileName);
                }
                Song song = new Song();
                // readHeaderTempo leaves the stream at the measure count, so the two counts must
                // be read right after it.
                m_timeline = new SongTimeline(song, readHeaderTempo());
                int measureCount = m_in.ReadInt32();
                int trackCount = m_in.ReadInt32();

                // measure headers: time signatures, inherited when not given
                int[] numerators = new int[measureCount];
                // These arrays are indexed by measure. A header without bit 0x01 or 0x02 keeps the
                // previous measure's value, starting from 4/4.
                int[] denominators = new int[measureCount];
                int numerator = 4, denominator = 4;
                for (int m = 0; m < measureCount; m++)
                {
                    // Each header starts with a flag byte whose bits say which optional fields
                    // follow. The fields must be consumed in this exact order.
                    int flags = m_in.ReadByte();
                    if ((flags & 0x01) != 0) numerator = m_in.ReadSByte();
                    if ((flags & 0x02) != 0) denominator = m_in.ReadSByte();
                    if ((flags & 0x08) != 0) skip(1);
                    if ((flags & 0x10) != 0 && m_version < 500) skip(1);
                    if ((flags & 0x20) != 0)
                    {
                        // Bit 0x20 is followed by an int-counted run of bytes, then four more
                        // bytes.
                        skipIntByteString();
                        skip(4);
                    }
                    if ((flags & 0x40) != 0) skip(2);
                    if (m_version >= 500)
                    {
                        // Version 5 headers carry 4 extra bytes when either time signature bit is
                        // set, plus 3 bytes always. For example, flags 0x01 skip 7 bytes and flags
                        // 0 skip 3.
                        skip(((flags & 0x03) != 0 ? 4 : 0) + 3);
                    }
                    numerators[m] = numerator;
                    denominators[m] = denominator;
                }

                for (int t = 0; t < trackCount; t++)
                {
                    // Tracks are added in file order, so song.Instruments[t] below is the t-th
                    // track read.
                    song.Instruments.Add(readTrack());
                }
                if (m_version >= 500) skip(1);

                double measureStart = 0;
                for (int m = 0; m < measureCount; m++)
                {
                    // A measure spans TICKS_PER_WHOLE times its time-signature fraction. For
                    // example, 3/4 gives three quarters of a whole note. The next measure starts
                    // at this end, whatever the beats add up to.
                    double measureEnd = measureStart + SongTimeline.TICKS_PER_WHOLE * numerators[m] / denominators[m];
                    m_timeline.addMeasure(measureStart, numerators[m], denominators[m], measureEnd);
                    for (int t = 0; t < trackCount; t++)
                    {
                        // This is null for drum tracks. Their beats are still parsed to keep the
                        // stream aligned, but readBeat adds no notes.
                        FrettedInstrument fretted = song.Instruments[t] as FrettedInstrument;
                        // Version 5 stores two voices per measure and track, while earlier
                        // versions store one. Each voice restarts at the measure start.
                        for (int voice = 0; voice < (m_version >= 500 ? 2 : 1); voice++)
                        {
                            int beatCount = m_in.ReadInt32();
                            double beatStart = measureStart;
                            for (int b = 0; b < beatCount; b++)
                            {
                                // readBeat returns the beat's length in ticks, so beats within a
                                // voice follow one after another.
                                beatStart += readBeat(fretted, beatStart);
                            }
                        }
                        // GP5's line break byte; the file's very last one may be missing
                        if (m_version >= 500 && m_in.BaseStream.Position < m_in.BaseStream.Length) skip(1);
                    }
                    // Beats that overrun or underfill a measure do not move the next one. Measure
                    // timing follows the time signatures alone.
                    measureStart = measureEnd;
                }
                // Called once, after every measure and note has been added.
                m_timeline.finish();
                return song;
            }
        }

        /// <summary>
        /// Walks the song header up to the tempo, and past it to the measure count.
        /// </summary>
        private int readHeaderTempo()
        {
            // Version 5 has nine leading header strings and earlier versions eight. Each is
            // skipped as an int byte count.
            for (int i = 0; i < (m_version >= 500 ? 9 : 8); i++) skipIntByteString();
            int noticeLines = m_in.ReadInt32();
            // An int line count comes first, then that many int-counted strings.
            for (int i = 0; i < noticeLines; i++) skipIntByteString();
            // Before version 5, one extra byte follows the notice lines.
            if (m_version < 500) skip(1);
            if (m_version >= 400)
            {
                skip(4);
                // From version 4, five blocks follow, each made of four bytes and then an
                // int-counted run of bytes.
                for (int i = 0; i < 5; i++)
                {
                    skip(4);
                    skip(m_in.ReadInt32());
                }
            }
            if (m_version == 510) skip(19);
            if (m_version >= 500)
            {
                skip(30);
                for (int i = 0; i < 11; i++) skipIntByteString();
            }
            // The only header value that is kept. The remaining lines move the stream up to the
            // measure count.
            int tempo = m_in.ReadInt32();
            if (m_version == 510) skip(1);
            // 768 bytes follow in every version, preceded by 4 bytes in version 3 and by 5 in
            // later versions.
            skip((m_version == 300 ? 4 : 5) + 768);
            if (m_version >= 500) skip(42);
            return tempo;
        }

        private AbstractInstrument readTrack()
        {
            int flags = m_in.ReadByte();
            // The name is stored as a length byte plus a 40-byte field.
            string name = readFixedString(40);
            int strings = m_in.ReadInt32();
            // 28 + 4 bytes lie between the string count and the channel.
            skip(28 + 4);
            int channel = m_in.ReadInt32();
            skip(16);
            if (m_version >= 500) skip(45);
            if (m_version == 510)
            {
                skip(4);
                skipIntByteString();
                skipIntByteString();
            }
            AbstractInstrument instrument;
            // Bit 0x01 of the track's flag byte, or channel 10, makes the track Drums. Any other
            // track becomes a FrettedInstrument with the stored string count.
            if ((flags & 0x01) != 0 || channel == 10)
            {
                instrument = new Drums();
            }
            else
            {
                instrument = new FrettedInstrument() { Strings = strings };
            }
            instrument.Name = name;
            return instrument;
        }

        /// <summary>
        /// Reads one beat, adding its notes to the instrument (none for drums), and gives its
        /// length in ticks.
        /// </summary>
        private double readBeat(FrettedInstrument instrument, double beatStart)
        {
            // Bit 0x40 adds a status byte. Status 0 makes the beat take no time, but its notes are
            // still added.
            int flags = m_in.ReadByte();
            int status = (flags & 0x40) != 0 ? m_in.ReadByte() : 1;
            int duration = m_in.ReadSByte();
            // The duration is a signed exponent. Tracing the shift: -2 gives 1<<0 = 1, a whole
            // note; 0 gives 1<<2 = 4, a quarter; 1 gives 8, an eighth.
            double ticks = SongTimeline.TICKS_PER_WHOLE / (1 << (duration + 2));
            // A dotted beat lasts 1.5 times as long.
            if ((flags & 0x01) != 0) ticks *= 1.5;
            if ((flags & 0x20) != 0)
            {
                int tuplet = m_in.ReadInt32();
                // A tuplet of n is played in the time of inTimeOf: 3 in 2, 5 to 7 in 4, 9 to 13 in
                // 8, and any other n unchanged. For example, a quarter in a triplet becomes ticks
                // * 2 / 3.
                int inTimeOf = tuplet == 3 ? 2 : tuplet >= 5 && tuplet <= 7 ? 4 : tuplet >= 9 && tuplet <= 13 ? 8 : tuplet;
                ticks = ticks * inTimeOf / tuplet;
            }
            if ((flags & 0x02) != 0) skipChord();
            if ((flags & 0x04) != 0) skipIntByteString();
            if ((flags & 0x08) != 0) skipBeatEffects();
            // A mix table may change the tempo from this beat on, so it needs the beat's start.
            if ((flags & 0x10) != 0) readMixTable(beatStart);
            // One bit per string, from 0x40 down: string 1 is bit 6 and string 7 is bit 0. Bit 7
            // is never read.
            int stringFlags = m_in.ReadByte();
            for (int s = 1; s <= 7; s++)
            {
                if ((stringFlags & (1 << (7 - s))) != 0)
                {
                    readNote(instrument, beatStart, s);
                }
            }
            // Version 5 beats end with a 16-bit field. If its bit 0x0800 is set, one more byte
            // follows.
            if (m_version >= 500 && (m_in.ReadInt16() & 0x0800) != 0) skip(1);
            return status == 0 ? 0 : ticks;
        }

        private void readNote(FrettedInstrument instrument, double beatStart, int stringNum)
        {
            int flags = m_in.ReadByte();
            // Without bit 0x20 the note type defaults to 1 and the fret to 0. Type 2 is left out
            // below, and type 3 makes the note muted.
            int type = (flags & 0x20) != 0 ? m_in.ReadByte() : 1;
            if ((flags & 0x01) != 0 && m_version < 500) skip(2);
            if ((flags & 0x10) != 0) skip(1);
            // The fret is read after the optional byte for bit 0x10, so the order of these reads
            // must stay as it is.
            int fret = (flags & 0x20) != 0 ? m_in.ReadSByte() : 0;
            if ((flags & 0x80) != 0) skip(2);
            // Version 5 notes carry 9 extra bytes when bit 0x01 is set, and 1 byte otherwise.
            if (m_version >= 500) skip((flags & 0x01) != 0 ? 9 : 1);
            // readNoteEffectsIsBend also consumes the effect bytes. The && skips it only when bit
            // 0x08 is clear, which is exactly when there are no effect bytes.
            bool bend = (flags & 0x08) != 0 && readNoteEffectsIsBend();
            // a tie carries on an earlier note; drums need no notes
            if (type != 2 && instrument != null)
            {
                m_timeline.addNote(instrument, beatStart, new FrettedNote(stringNum, fret, type == 3, bend));
            }
        }

        private bool readNoteEffectsIsBend()
        {
            int flags1 = m_in.ReadByte();
            // Version 3 note effects have a single flag byte; later versions have two.
            int flags2 = m_version >= 400 ? m_in.ReadByte() : 0;
            // The bend's points are skipped; only whether a bend was present is reported.
            if ((flags1 & 0x01) != 0) skipBend();
            if ((flags1 & 0x10) != 0) skip(m_version >= 500 ? 5 : 4);
            if ((flags2 & 0x04) != 0) skip(1);
            if ((flags2 & 0x08) != 0) skip(1);
            if ((flags2 & 0x10) != 0)
            {
                int harmonic = m_in.ReadSByte();
                // In version 5, a harmonic of type 2 carries three more bytes and type 3 carries
                // one more.
                if (m_version >= 500 && harmonic == 2) skip(3);
                if (m_version >= 500 && harmonic == 3) skip(1);
            }
            if ((flags2 & 0x20) != 0) skip(2);
            // The result is bit 0x01 of the first flag byte, the bend flag.
            return (flags1 & 0x01) != 0;
        }

        private void skipBend()
        {
            // Five bytes, then an int point count, then nine bytes per point. For example, 3
            // points skip 27 bytes after the count.
            skip(5);
            skip(9 * m_in.ReadInt32());
        }

        private void skipChord()
        {
            // A leading 0 byte marks the short chord form. Any other value is followed by a
            // fixed-size block: 124 bytes in version 3 and 106 later.
            if (m_in.ReadByte() == 0)
            {
                skipIntByteString();
                if (m_in.ReadInt32() != 0) skip(24);
            }
            else
            {
                skip(m_version == 300 ? 124 : 106);
            }
        }

        private void skipBeatEffects()
        {
            int flags1 = m_in.ReadByte();
            // Version 3 has only one flag byte and returns early. Later versions read a second
            // flag byte that controls different fields.
            if (m_version == 300)
            {
                if ((flags1 & 0x20) != 0) skip(5);
                if ((flags1 & 0x40) != 0) skip(2);
                return;
            }
            int flags2 = m_in.ReadByte();
            if ((flags1 & 0x20) != 0) skip(1);
            if ((flags2 & 0x04) != 0) skipBend();
            if ((flags1 & 0x40) != 0) skip(2);
            if ((flags2 & 0x02) != 0) skip(1);
        }

        /// <summary>
        /// A tempo of 0 or more sets the tempo from the start of its beat on, for all tracks.
        /// </summary>
        private void readMixTable(double beatStart)
        {
            // Skips 17 bytes in version 5 and one byte before it.
            skip(m_version >= 500 ? 17 : 1);
            int transitions = 0;
            // Six signed values. Each one that is not negative has a transition byte later on, so
            // those are counted here.
            for (int i = 0; i < 6; i++)
            {
                if (m_in.ReadSByte() >= 0) transitions++;
            }
            if (m_version >= 500) skipIntByteString();
            int tempo = m_in.ReadInt32();
            if (tempo >= 0)
            {
                // A present tempo adds its own transition bytes: two in 5.10 and one otherwise. A
                // tempo of 0 is counted but does not change the timeline.
                transitions += m_version == 510 ? 2 : 1;
                if (tempo > 0) m_timeline.setTempo(beatStart, tempo);
            }
            // The transition bytes come after the tempo, plus one byte from version 4 on and
            // another from version 5 on. For example, in version 4 with two values set and a tempo
            // present, 2 + 1 + 1 = 4 bytes are skipped.
            skip(transitions + (m_version >= 400 ? 1 : 0) + (m_version >= 500 ? 1 : 0));
            if (m_version == 510)
            {
                skipIntByteString();
                skipIntByteString();
            }
        }

        private string readFixedString(int size)
        {
            // All size bytes are consumed whatever the length byte says. Math.Min keeps the
            // decoded text within the bytes actually read, decoded as Windows-1252.
            int length = m_in.ReadByte();
            byte[] text = m_in.ReadBytes(size);
            return Encoding.GetEncoding(1252).GetString(text, 0, Math.Min(length, size));
        }

        private void skipIntByteString()
        {
            // An int gives the number of bytes to pass over.
            skip(m_in.ReadInt32());
        }

        private void skip(int bytes)
        {
            // Seeks from the current position; File.OpenRead's stream supports seeking.
            m_in.BaseStream.Seek(bytes, SeekOrigin.Current);
        }
    }
}
