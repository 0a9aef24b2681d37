/*
 * A fretted note whose string, fret, muted flag and bend flag are all set by the constructor and
 * cannot change afterwards. The flags are read through isMuted and isBend.
 */
namespace Tabotron.Composition
{
    public class FrettedNote : AbstractNote
    {
        private bool m_muted;
        private bool m_bend;

        /// <summary>
        /// Both readers pass 1-based string numbers. A Guitar Pro note with no fret field gets fret
        /// 0.
        /// </summary>
        public FrettedNote(int stringNum, int fret, bool muted, bool bend)
        {
            String = stringNum;
            Fret = fret;
            m_muted = muted;
            m_bend = bend;
        }

        /// <summary>
        /// 1 is the highest-pitched string.
        /// </summary>
        public int String { get; private set; }

        public int Fret { get; private set; }

        public bool isMuted()
        {
            return m_muted;
        }

        public bool isBend()
        {
            return m_bend;
        }
    }
}
