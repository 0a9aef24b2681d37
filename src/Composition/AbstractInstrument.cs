using System;
using System.Collections.Generic;

namespace Tabotron.Composition
{
    /// <summary>
    /// One instrument's notes, kept by their start time in ms.
    /// </summary>
    public abstract class AbstractInstrument
    {
        private SortedDictionary<long, List<AbstractNote>> m_notes = new SortedDictionary<long, List<AbstractNote>>();

        public String Name { get; set; }

        /// <summary>
        /// The times that have notes, ascending.
        /// </summary>
        public IEnumerable<long> getNoteEventMillis()
        {
            return m_notes.Keys;
        }

        public List<AbstractNote> getNotesAtMillis(long millis)
        {
            List<AbstractNote> notes;
            return m_notes.TryGetValue(millis, out notes) ? notes : new List<AbstractNote>();
        }

        public void addNote(long millis, AbstractNote note)
        {
            if (!m_notes.ContainsKey(millis))
            {
                m_notes[millis] = new List<AbstractNote>();
            }
            m_notes[millis].Add(note);
        }
    }
}
