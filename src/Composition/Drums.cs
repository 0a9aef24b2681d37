namespace Tabotron.Composition
{
    /// <summary>
    /// A percussion track.
    /// </summary>
    public class Drums : AbstractInstrument
    {
    }
}
