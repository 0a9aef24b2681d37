using System;
using System.Collections.Generic;

namespace Tabotron.Composition
{
    /// <summary>
    /// A song as read from a tab file: its instruments in file order and its beats.
    /// </summary>
    public class Song
    {
        public List<AbstractInstrument> Instruments = new List<AbstractInstrument>();

        /// <summary>
        /// Each beat's start time in ms, mapped to its 1-based number within its measure.
        /// </summary>
        public Dictionary<long, int> beatsAtMilliseconds = new Dictionary<long, int>();

        internal long m_songLengthMillis = 0;

        /// <summary>
        /// The end of the last measure.
        /// </summary>
        public long getSongLengthInMilliseconds()
        {
            return m_songLengthMillis;
        }
    }
}
