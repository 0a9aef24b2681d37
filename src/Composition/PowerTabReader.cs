/*
 * Parses a PowerTab file by running the same score reader twice, once per score, each with its own
 * SongTimeline starting at tick 0. A score is a sequence of object arrays read through readArray.
 * Most arrays are skipped, but guitars, guitar-ins, tempo markers and each system's barlines and
 * positions are kept. Positions are split into measures at barline slots. readMeasure then times
 * each staff voice, adds notes to the guitars that getGuitarsOnStaff finds on that staff, and
 * records measure starts. Tempo markers become per-measure tempos, which are merged across both
 * scores and applied only after both are read, just before each timeline is finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Tabotron.Composition
{
    /// <summary>
    /// Reads PowerTab 1.7 files: the guitar score's guitars, then the bass score's. Both scores
    /// start at 0 and share the tempo of the measure with the same number. Measures play in written
    /// order: repeats, endings and directions are not unfolded.
    /// </summary>
    class PowerTabReader
    {
        /// <summary>
        /// Quarter notes per beat of a tempo marker's beat type: half, dotted half, quarter ...
        /// </summary>
        private static readonly double[] BEAT_TYPE_QUARTERS = { 2, 3, 1, 1.5, 0.5, 0.75, 0.25, 0.375, 0.125, 0.1875 };

        /// <summary>
        /// Open only during readFile. Every helper reads from it in file order.
        /// </summary>
        private BinaryReader m_in;

        /// <summary>
        /// One rhythmic slot of one staff voice. Data packs the duration and flags, Beaming holds
        /// the group ratio fields, and Notes holds the notes read with it that are not tied.
        /// </summary>
        private class Position
        {
            public int Staff, Voice, Slot, Beaming, MultiBarRest;
            public uint Data;
            public List<FrettedNote> Notes = new List<FrettedNote>();
        }

        /// <summary>
        /// Per-score state shared by readScore, readMeasure and getGuitarsOnStaff.
        /// </summary>
        private class Score
        {
            public List<FrettedInstrument> Guitars = new List<FrettedInstrument>();
            /// <summary>
            /// system, staff, slot, guitars on the staff (high byte) and on the slashes (low byte)
            /// </summary>
            public List<int[]> GuitarIns = new List<int[]>();
            /// <summary>
            /// measure number, quarter notes per minute
            /// </summary>
            public SortedDictionary<int, double> Tempos = new SortedDictionary<int, double>();
            /// <summary>
            /// The start tick of each measure in order. An entry's index is the measure number used
            /// as a key in Tempos, and a multi-bar rest adds one entry per bar.
            /// </summary>
            public List<double> MeasureStarts = new List<double>();
            /// <summary>
            /// Created at tempo 120. Tempo markers are set on it only in readFile, after the whole
            /// file is read.
            /// </summary>
            public SongTimeline Timeline;
        }

        public Song readFile(String fileName)
        {
            using (m_in = new BinaryReader(File.OpenRead(fileName)))
            {
                // The first 32-bit value must equal a fixed signature, and the version word must
                // be 4. Anything else is rejected.
                if (m_in.ReadUInt32() != 0x62617470)
                {
                    throw new Exception(fileName + " is not a PowerTab file");
                }
                int version = m_in.ReadUInt16();
                if (version != 4)
                {
                    throw new Exception("Unsupported PowerTab file version " + version + " in " + fileName + ": only 1.7 files can be read");
                }
                skipHeader();
                Song song = new Song();
                Score guitarScore = readScore(song);
                // The bass score follows the guitar score directly in the file, so these two calls
                // must stay in this order.
                Score bassScore = readScore(song);
                // the scores share the tempo of the measure with the same number; the guitar
                // score's marker wins where both have one
                SortedDictionary<int, double> tempos = bassScore.Tempos;
                // Merging into the bass score's map: guitar {0:120, 8:90} and bass {0:100, 4:140}
                // give {0:120, 4:140, 8:90}.
                foreach (KeyValuePair<int, double> tempo in guitarScore.Tempos)
                {
                    tempos[tempo.Key] = tempo.Value;
                }
                foreach (Score score in new Score[] { guitarScore, bassScore })
                {
                    foreach (KeyValuePair<int, double> tempo in tempos)
                    {
                        // A tempo keyed past this score's last measure is dropped for this score
                        // only.
                        if (tempo.Key < score.MeasureStarts.Count)
                        {
                            score.Timeline.setTempo(score.MeasureStarts[tempo.Key], tempo.Value);
                        }
                    }
                    score.Timeline.finish();
                    // Guitars reach the song only here, after all their notes have been timed.
                    song.Instruments.AddRange(score.Guitars.ToArray());
                }
                return song;
            }
        }

        private void skipHeader()
        {
            // File types 0 and 1 have different header layouts. Both are read to their end with
            // their strings discarded, and any other type throws.
            int fileType = m_in.ReadByte();
            if (fileType == 0)
            {
                skip(1);
                readString();
                readString();
                int releaseType = m_in.ReadByte();
                // Release types 0, 1 and 2 each have their own fields. Any other release type has
                // none here.
                if (releaseType == 0)
                {
                    skip(1);
                    readString();
                    skip(3);
                }
                else if (releaseType == 1)
                {
                    readString();
                    skip(1);
                }
                else if (releaseType == 2)
                {
                    readString();
                    skip(6);
                }
                // A zero byte here is followed by two more strings.
                if (m_in.ReadByte() == 0)
                {
                    readString();
                    readString();
                }
                for (int i = 0; i < 7; i++) readString();
            }
            else if (fileType == 1)
            {
                readString();
                readString();
                skip(3);
                for (int i = 0; i < 3; i++) readString();
            }
            else
            {
                throw new Exception("Unknown PowerTab file type " + fileType);
            }
        }

        private Score readScore(Song song)
        {
            Score score = new Score();
            // Each score gets its own timeline at the default tempo of 120 until readFile applies
            // the merged tempos.
            score.Timeline = new SongTimeline(song, 120);
            // The arrays must be read in file order. Each delegate consumes exactly one element's
            // body.
            readArray(delegate
            {
                skip(1);
                FrettedInstrument guitar = new FrettedInstrument() { Name = readString() };
                skip(8);
                readString();
                skip(1);
                // The string count byte is followed by one byte per string, which is skipped.
                guitar.Strings = m_in.ReadByte();
                skip(guitar.Strings);
                score.Guitars.Add(guitar);
            });
            readArray(delegate
            {
                skip(7);
                skip(m_in.ReadByte());
            });
            readArray(delegate
            {
                readString();
                skip(17);
                // the font: its face, then 15 bytes
                readString();
                skip(15);
            });
            readArray(delegate
            {
                // Stored as system, staff, slot, and a 16-bit word: guitars moved to the staff in
                // its high byte and guitars moved to the slashes in its low byte, one bit per
                // guitar index.
                score.GuitarIns.Add(new int[] { m_in.ReadUInt16(), m_in.ReadByte(), m_in.ReadByte(), m_in.ReadUInt16() });
            });
            List<int[]> tempoMarkers = new List<int[]>();
            readArray(delegate
            {
                // Stored as system, slot and a packed 32-bit word. Its type, beat type and tempo
                // are unpacked when the measures are read.
                tempoMarkers.Add(new int[] { m_in.ReadUInt16(), m_in.ReadByte(), m_in.ReadInt32() });
                readString();
            });
            readArray(delegate { skip(6); });
            readArray(delegate { skip(7); });

            // measureStart and system carry over from one system to the next, so a score's
            // measures lie end to end from tick 0.
            double measureStart = 0;
            int system = 0;
            readArray(delegate
            {
                skip(16);
                skip(5);
                // the start bar, then the bars between the system's measures, ascending by slot
                SortedDictionary<int, uint> bars = new SortedDictionary<int, uint>();
                // Slot 0 holds the system's opening barline, whose time signature governs the
                // first measure.
                bars[0] = readBarline();
                readArray(delegate
                {
                    skip(1);
                    skip(2 * m_in.ReadByte());
                });
                readArray(delegate { skip(7); });
                readArray(delegate { skip(6); });
                List<Position> positions = new List<Position>();
                // A staff's index is its position in the staff array, counted by the delegate
                // below.
                int staff = 0;
                readArray(delegate
                {
                    skip(5);
                    for (int voice = 0; voice < 2; voice++)
                    {
                        // Each staff has two voices, each in its own array, and voice 0 is read
                        // before voice 1.
                        readArray(delegate { positions.Add(readPosition(staff, voice)); });
                    }
                    staff++;
                });
                readArray(delegate
                {
                    // The barline's first byte is its slot. Seeking back one byte lets readBarline
                    // read the whole barline, slot included.
                    int slot = m_in.ReadByte();
                    m_in.BaseStream.Seek(-1, SeekOrigin.Current);
                    // A barline at a slot already present, such as 0, replaces the earlier entry.
                    bars[slot] = readBarline();
                });

                // Each barline slot opens a measure that runs to the next barline slot, and the
                // last one runs to int.MaxValue. With bars at 0 and 12, slots 0 to 11 form one
                // measure and 12 onward the next.
                List<int> barSlots = new List<int>(bars.Keys);
                for (int k = 0; k < barSlots.Count; k++)
                {
                    int nextBar = k + 1 < barSlots.Count ? barSlots[k + 1] : int.MaxValue;
                    List<Position> inMeasure = positions.FindAll(p => p.Slot >= barSlots[k] && p.Slot < nextBar);
                    foreach (int[] marker in tempoMarkers)
                    {
                        // Only marker types 0 and 1 with a known beat type set a tempo. For
                        // example, tempo 90 with beat type 3, a dotted quarter, gives 90 * 1.5 =
                        // 135 quarters per minute.
                        int markerType = (marker[2] >> 27) & 3;
                        int beatType = (marker[2] >> 23) & 0xF;
                        if (marker[0] == system && marker[1] >= barSlots[k] && marker[1] < nextBar && markerType <= 1 && beatType < BEAT_TYPE_QUARTERS.Length)
                        {
                            // MeasureStarts.Count is the number the next measure added will get.
                            // An empty measure adds none, so its tempo lands on the next measure
                            // that has positions, and a later marker with the same key overwrites
                            // the earlier one.
                            score.Tempos[score.MeasureStarts.Count] = (marker[2] & 0xFFFF) * BEAT_TYPE_QUARTERS[beatType];
                        }
                    }
                    // Each measure takes its time signature from the barline that opens it.
                    measureStart = readMeasure(score, system, inMeasure, bars[barSlots[k]], measureStart);
                }
                system++;
            });
            return score;
        }

        /// <summary>
        /// Times one measure's positions and gives where the next measure starts. A measure with
        /// no positions takes no time, as in the format's editor.
        /// </summary>
        private double readMeasure(Score score, int system, List<Position> positions, uint timeSignature, double measureStart)
        {
            if (positions.Count == 0)
            {
                return measureStart;
            }
            // Bits 27 to 31 hold the numerator minus one and bits 24 to 26 the power of two of the
            // denominator. For example, values 2 and 2 give 3/4.
            int numerator = (int)(timeSignature >> 27) + 1, denominator = 1 << (int)((timeSignature >> 24) & 7);
            // Bit 0x400000 forces 4/4 and, failing that, bit 0x800000 forces 2/2.
            if ((timeSignature & 0x400000) != 0) numerator = denominator = 4;
            else if ((timeSignature & 0x800000) != 0) numerator = denominator = 2;
            double nominal = SongTimeline.TICKS_PER_WHOLE * numerator / denominator;
            int multiBarRest = 1;
            double longestVoice = 0;
            // a stable sort: of two objects at one slot in a voice, the first is kept
            positions = positions.OrderBy(p => p.Slot).ToList();
            // Each voice is timed once, when the loop reaches its first position; the check below
            // passes over its other positions. Every position still counts toward the multi-bar
            // rest maximum.
            foreach (Position first in positions)
            {
                multiBarRest = Math.Max(multiBarRest, first.MultiBarRest);
                List<Position> voice = positions.FindAll(p => p.Staff == first.Staff && p.Voice == first.Voice);
                if (voice[0] != first)
                {
                    continue;
                }
                double offset = 0, groupRatio = 1;
                // A position that repeats a slot already timed in this voice is ignored.
                int lastSlot = -1;
                bool inGroup = false;
                foreach (Position p in voice)
                {
                    if (p.Slot == lastSlot)
                    {
                        continue;
                    }
                    lastSlot = p.Slot;
                    // Bit 0x200000 opens a group. The low three bits of Beaming and the next four
                    // bits, each plus one, give the ratio: fields 1 and 2 give 2/3, three notes in
                    // the time of two.
                    if ((p.Data & 0x200000) != 0)
                    {
                        inGroup = true;
                        groupRatio = (double)((p.Beaming & 7) + 1) / (((p.Beaming >> 3) & 0xF) + 1);
                    }
                    foreach (FrettedNote note in p.Notes)
                    {
                        // Notes go in at the position's start, for each guitar placed on its staff
                        // at this point in the score.
                        foreach (FrettedInstrument guitar in getGuitarsOnStaff(score, system, p.Slot, p.Staff))
                        {
                            score.Timeline.addNote(guitar, measureStart + offset, note);
                        }
                    }
                    // The top byte of Data is the note value's divisor: 4 gives TICKS_PER_WHOLE /
                    // 4, a quarter. A value of 0 is treated as 1.
                    double duration = SongTimeline.TICKS_PER_WHOLE / Math.Max(1, p.Data >> 24);
                    // Bit 0x01 multiplies by 1.5 and bit 0x02 by 1.75. With both set, the factor
                    // is 2.625.
                    if ((p.Data & 0x01) != 0) duration *= 1.5;
                    if ((p.Data & 0x02) != 0) duration *= 1.75;
                    if (inGroup) duration *= groupRatio;
                    // Bit 0x010000 makes the position take no time. Bit 0x800000 closes the group
                    // after this position has been timed.
                    if ((p.Data & 0x010000) != 0) duration = 0;
                    if ((p.Data & 0x800000) != 0) inGroup = false;
                    // a whole rest alone in its voice lasts the whole measure
                    if (voice.Count == 1 && (p.Data & 0x04) != 0 && (p.Data >> 24) == 1) duration = nominal;
                    offset += duration;
                }
                // The longest voice across all staves decides how far the measure may run past its
                // nominal length.
                longestVoice = Math.Max(longestVoice, offset);
            }
            // For example, a 4/4 measure with a 3-bar rest spans three wholes. A voice that
            // overfills a single bar lengthens the measure instead.
            double measureLength = Math.Max(nominal * multiBarRest, longestVoice);
            for (int i = 0; i < multiBarRest; i++)
            {
                // Each bar of a multi-bar rest gets its own start and measure number, and all of
                // them are given the same end.
                score.MeasureStarts.Add(measureStart + i * nominal);
                score.Timeline.addMeasure(measureStart + i * nominal, numerator, denominator, measureStart + measureLength);
            }
            return measureStart + measureLength;
        }

        /// <summary>
        /// Replays the score's guitar-ins up to this point: a guitar-in empties its staff (or the
        /// rhythm slashes, taken as staff 0) and moves its guitars there.
        /// </summary>
        private List<FrettedInstrument> getGuitarsOnStaff(Score score, int system, int slot, int staff)
        {
            // -1 means a guitar is on no staff. The replay starts with every guitar off.
            int[] guitarStaff = new int[score.Guitars.Count];
            for (int g = 0; g < guitarStaff.Length; g++) guitarStaff[g] = -1;
            foreach (int[] guitarIn in score.GuitarIns)
            {
                // Guitar-ins from a later system, or from this system at a later slot, are
                // ignored. The rest are applied in list order.
                if (guitarIn[0] > system || (guitarIn[0] == system && guitarIn[2] > slot))
                {
                    continue;
                }
                int onStaff = guitarIn[3] >> 8, onSlashes = guitarIn[3] & 0xFF;
                for (int g = 0; g < guitarStaff.Length; g++)
                {
                    // First, any guitars on the target staff are taken off if this guitar-in
                    // assigns staff guitars, and any on the slashes if it assigns slash guitars.
                    if ((onStaff != 0 && guitarStaff[g] == guitarIn[1]) || (onSlashes != 0 && guitarStaff[g] == 0)) guitarStaff[g] = -1;
                }
                for (int g = 0; g < guitarStaff.Length; g++)
                {
                    // Then bit g puts guitar g on the staff, or otherwise on the slashes (0), if
                    // the slash byte sets that bit.
                    if ((onStaff & (1 << g)) != 0) guitarStaff[g] = guitarIn[1];
                    else if ((onSlashes & (1 << g)) != 0) guitarStaff[g] = 0;
                }
            }
            // IndexOf gives each guitar's entry in guitarStaff.
            return score.Guitars.FindAll(g => guitarStaff[score.Guitars.IndexOf(g)] == staff);
        }

        private Position readPosition(int staff, int voice)
        {
            // Slot, beaming and data are read in this order from the position's body.
            Position position = new Position() { Staff = staff, Voice = voice, Slot = m_in.ReadByte(), Beaming = m_in.ReadUInt16(), Data = m_in.ReadUInt32() };
            foreach (uint symbol in readSymbols())
            {
                // A symbol whose top byte is 0x6A gives the multi-bar rest count in its low byte.
                if ((symbol >> 24) == 0x6A) position.MultiBarRest = (int)(symbol & 0xFF);
            }
            readArray(delegate
            {
                // The top three bits hold the string minus one and the low five bits the fret. For
                // example, 0x43 gives string 3, fret 3.
                int stringAndFret = m_in.ReadByte();
                int flags = m_in.ReadUInt16();
                bool bend = false;
                foreach (uint symbol in readSymbols())
                {
                    // A symbol whose top byte is 0x65 marks the note as bent. All symbols are read
                    // either way.
                    bend |= (symbol >> 24) == 0x65;
                }
                // a tied note carries on an earlier one
                if ((flags & 0x001) == 0 && (position.Data & 0x04) == 0)
                {
                    // Flag 0x002 makes the note muted. Notes in a position with Data bit 0x04 set
                    // are not kept.
                    position.Notes.Add(new FrettedNote((stringAndFret >> 5) + 1, stringAndFret & 0x1F, (flags & 0x002) != 0, bend));
                }
            });
            return position;
        }

        private uint[] readSymbols()
        {
            // A count byte, then that many 32-bit values.
            uint[] symbols = new uint[m_in.ReadByte()];
            for (int i = 0; i < symbols.Length; i++) symbols[i] = m_in.ReadUInt32();
            return symbols;
        }

        /// <summary>
        /// Reads a barline and gives its time signature.
        /// </summary>
        private uint readBarline()
        {
            // Three bytes, the slot byte included, come before the time-signature word, and two
            // bytes and a string follow it.
            skip(3);
            uint timeSignature = m_in.ReadUInt32();
            skip(2);
            readString();
            return timeSignature;
        }

        /// <summary>
        /// An object array: a count, then each element's class tag and body.
        /// </summary>
        private void readArray(Action readBody)
        {
            // A count of 0xFFFF is followed by the real count as a 32-bit value.
            long count = m_in.ReadUInt16();
            if (count == 0xFFFF) count = m_in.ReadUInt32();
            for (long i = 0; i < count; i++)
            {
                // Tag 0xFFFF is followed by two bytes and a 16-bit-counted name, then the body.
                // Tag 0x7FFF is followed by a 32-bit value, and the body comes only when its top
                // bit is set. Tag 0 elements have no body. Other tags below 0x8001 throw, and tags
                // from 0x8001 go straight to the body. Elements without a body still count toward
                // the array's count.
                int tag = m_in.ReadUInt16();
                if (tag == 0xFFFF)
                {
                    skip(2);
                    skip(m_in.ReadUInt16());
                }
                else if (tag == 0x7FFF)
                {
                    if ((m_in.ReadUInt32() & 0x80000000) == 0) continue;
                }
                else if (tag == 0)
                {
                    continue;
                }
                else if (tag < 0x8001)
                {
                    throw new Exception("Corrupt PowerTab file: class tag " + tag + " at byte " + (m_in.BaseStream.Position - 2));
                }
                readBody();
            }
        }

        private string readString()
        {
            // A length byte of 0xFF escapes to a 16-bit length, and a value of 0xFFFF there
            // escapes to a 32-bit length. 0xFFFE throws.
            int length = m_in.ReadByte();
            if (length == 0xFF)
            {
                length = m_in.ReadUInt16();
                if (length == 0xFFFE) throw new Exception("Unicode strings are not supported in PowerTab files");
                if (length == 0xFFFF) length = (int)m_in.ReadUInt32();
            }
            // The bytes are decoded as Windows-1252.
            return Encoding.GetEncoding(1252).GetString(m_in.ReadBytes(length));
        }

        private void skip(int bytes)
        {
            // Seeks from the current position; File.OpenRead's stream supports this.
            m_in.BaseStream.Seek(bytes, SeekOrigin.Current);
        }
    }
}
