namespace Tabotron.Composition
{
    public class FrettedInstrument : AbstractInstrument
    {
        /// <summary>
        /// How many strings the instrument has.
        /// </summary>
        public int Strings { get; set; }
    }
}
