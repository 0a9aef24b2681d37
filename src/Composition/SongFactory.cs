/*
 * Picks the Guitar Pro or PowerTab reader for a file from its extension and returns the song that
 * reader builds. Any other extension throws before the file is opened.
 */
using System;
using System.IO;

namespace Tabotron.Composition
{
    /// <summary>
    /// Picks the reader for a tab file by its extension.
    /// </summary>
    public class SongFactory
    {
        public Song readFile(String fileName)
        {
            // Path.GetExtension keeps the leading dot, and lowering the case lets ".GP5" match
            // ".gp5".
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (extension == ".gp3" || extension == ".gp4" || extension == ".gp5")
            {
                return new GuitarProReader().readFile(fileName);
            }
            if (extension == ".ptb")
            {
                return new PowerTabReader().readFile(fileName);
            }
            throw new Exception("Cannot read " + fileName + ": not a PowerTab or Guitar Pro file");
        }
    }
}
