/*
 * Base type for the notes an instrument keeps by start time.
 */
namespace Tabotron.Composition
{
    public abstract class AbstractNote
    {
    }
}
