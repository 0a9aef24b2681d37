/*
 * A note type for drums whose two nested enums declare no values.
 */
namespace Tabotron.Composition
{
    public class DrumNote : AbstractNote
    {
        public enum DRUM_NOTE_TYPE { }
        public enum NOTE_MODIFIER { }
    }
}
