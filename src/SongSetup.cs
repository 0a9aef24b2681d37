/*
 * Loads a song for playing and lets the user choose which of its instruments to show. The file is
 * either a key=value TOT description, which names the tab file, an optional MP3, an MP3 lead-in
 * and a speed, or a song file that is read directly. The instrument list starts with the first and
 * last instruments checked. Run copies the checked indices and starts a SongPhase on a new thread,
 * using the MP3 constructor only when an MP3 was named.
 */
using System;
using System.Windows.Forms;
using Tabotron.Composition;
using System.Threading;
using System.IO;

namespace Tabotron.gui
{
    /// <summary>
    /// Used for physical song selection
    /// </summary>
    public partial class SongSetup : Form
    {
        Song m_song=null;
        string m_mp3File=null;
        private int[] m_instrumentIndices;
        private int m_mp3LeadIn = 0;
        private float m_speed = 1;
        
        /// <summary>
        /// readFile must fill m_song before the list is built. With a single instrument, only item
        /// 0 is added, and it is checked.
        /// </summary>
        public SongSetup(String fileName)
        {
            // for 2.0, I don't understand why we're getting 
            // Cross-thread operation not valid errors, and can't
            // figure it out.
            Form.CheckForIllegalCrossThreadCalls = false;
            InitializeComponent();
            readFile(fileName);
            chklstInstruments.Items.Add(m_song.Instruments[0].Name, true);
            for (int i = 1; i < m_song.Instruments.Count; i++)
            {
                AbstractInstrument inst = m_song.Instruments[i];
                chklstInstruments.Items.Add(inst.Name, i == m_song.Instruments.Count - 1);
            }
        }

        void readFile(String fileName)
        {
            // This matches any name ending in "tot", with or without a dot.
            if (fileName.EndsWith("tot"))
            {
                StreamReader reader = new StreamReader(fileName);
                try
                {
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        // Each line is split at '=' into a key and a value. Keys that are not
                        // recognised are ignored.
                        string[] parts = line.Split(new char[] { '=' });


                        if (parts[0].Equals("tab_file"))
                        {
                            string thefile;
                            if (File.Exists(parts[1]))
                            {
                                thefile = parts[1];
                            }
                            else
                            {
                                // A path that does not exist as given is resolved against the
                                // folder that holds the TOT file.
                                thefile = Directory.GetParent(fileName) + "\\" + parts[1];
                            }
                            m_song = new SongFactory().readFile(thefile);
                        }
                        else if (parts[0].Equals("mp3"))
                        {
                            if (File.Exists(parts[1]))
                            {
                                m_mp3File = parts[1];
                            }
                            else
                            {
                                m_mp3File = Directory.GetParent(fileName) + "\\" + parts[1];
                            }
                            // A missing MP3 throws. The finally block still closes the reader.
                            if (!System.IO.File.Exists(m_mp3File))
                            {
                                throw new Exception("MP3 file specified in TOT file not found");
                            }
                        }
                        else if (parts[0].Equals("lead_in_milliseconds"))
                        {
                            // This value is later passed to SongPhase as its MP3 delay in
                            // milliseconds.
                            m_mp3LeadIn = int.Parse(parts[1]);
                        }
                        else if (parts[0].Equals("speed_adjust"))
                        {
                            // The invariant culture makes "0.8" parse the same way in every
                            // locale.
                            m_speed = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
            else
            {
                // must be a old file
                m_song = new SongFactory().readFile(fileName);
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            m_instrumentIndices = new int[chklstInstruments.CheckedItems.Count];
            for (int i = 0; i < m_instrumentIndices.Length; i++)
            {
                // The indices follow list order, which is the song's instrument order.
                m_instrumentIndices[i] = chklstInstruments.CheckedIndices[i];
            }
            // The session runs on its own thread, so this handler returns at once.
            Thread thread = new Thread(new ThreadStart(runGame));
            thread.Start();
        }

        void runGame()
        {
            AbstractInstrument[] theInstruments = new AbstractInstrument[m_instrumentIndices.Length];
            for (int i = 0; i < theInstruments.Length; i++)
            {
                theInstruments[i] = m_song.Instruments[m_instrumentIndices[i]];
            }
            SongPhase songPhase;
            if (m_mp3File == null)
            {
                // Without an MP3, the speed is always 1, so speed_adjust from a TOT file has no
                // effect.
                songPhase = new SongPhase(theInstruments, 1, m_song, !chkFullscreen.Checked);
            }
            else
            {
                songPhase = new SongPhase(theInstruments, m_speed, m_song, m_mp3File, m_mp3LeadIn, !chkFullscreen.Checked);
            }
            // Run drives the session's main loop on this thread.
            songPhase.Run();
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
