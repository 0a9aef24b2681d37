using System;
using System.Collections.Generic;

namespace Tabotron.Composition
{
    /// <summary>
    /// The timing that the file readers share. A reader places measures, tempo changes and notes
    /// in ticks (960 to a quarter note) as it walks the file; finish() turns them into ms once the
    /// whole file is read, because a tempo change may come after notes that it times.
    /// </summary>
    class SongTimeline
    {
        public const double TICKS_PER_WHOLE = 3840;

        private Song m_song;
        private SortedDictionary<double, double> m_tempos = new SortedDictionary<double, double>();
        private List<KeyValuePair<double, int>> m_beats = new List<KeyValuePair<double, int>>();
        private List<Tuple<double, AbstractInstrument, AbstractNote>> m_notes = new List<Tuple<double, AbstractInstrument, AbstractNote>>();
        private double m_endTick = 0;

        public SongTimeline(Song song, double startTempo)
        {
            m_song = song;
            m_tempos[0] = startTempo;
        }

        /// <summary>
        /// Quarter notes per minute from the given tick on.
        /// </summary>
        public void setTempo(double tick, double quartersPerMinute)
        {
            m_tempos[tick] = quartersPerMinute;
        }

        /// <summary>
        /// A measure's numerator beats, each a 1/denominator note, from its start; the song lasts
        /// at least until endTick.
        /// </summary>
        public void addMeasure(double startTick, int numerator, int denominator, double endTick)
        {
            for (int beat = 0; beat < numerator; beat++)
            {
                m_beats.Add(new KeyValuePair<double, int>(startTick + beat * TICKS_PER_WHOLE / denominator, beat + 1));
            }
            m_endTick = Math.Max(m_endTick, endTick);
        }

        public void addNote(AbstractInstrument instrument, double tick, AbstractNote note)
        {
            m_notes.Add(Tuple.Create(tick, instrument, note));
        }

        /// <summary>
        /// ms(t) = ms(ti) + (t - ti) * 62.5 / bpm(i), ti being the last tempo change at or before t.
        /// </summary>
        public long getMillis(double tick)
        {
            double millis = 0, lastTick = 0, lastTempo = m_tempos[0];
            foreach (KeyValuePair<double, double> tempo in m_tempos)
            {
                if (tempo.Key > tick)
                {
                    break;
                }
                millis += (tempo.Key - lastTick) * 62.5 / lastTempo;
                lastTick = tempo.Key;
                lastTempo = tempo.Value;
            }
            return (long)Math.Round(millis + (tick - lastTick) * 62.5 / lastTempo);
        }

        public void finish()
        {
            foreach (KeyValuePair<double, int> beat in m_beats)
            {
                m_song.beatsAtMilliseconds[getMillis(beat.Key)] = beat.Value;
            }
            foreach (Tuple<double, AbstractInstrument, AbstractNote> note in m_notes)
            {
                note.Item2.addNote(getMillis(note.Item1), note.Item3);
            }
            m_song.m_songLengthMillis = Math.Max(m_song.m_songLengthMillis, getMillis(m_endTick));
        }
    }
}
