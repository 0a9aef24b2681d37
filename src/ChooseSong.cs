/*
 * Song picker form that lists tab files from a remembered folder, lets the user change that folder
 * and opens SongSetup for the chosen file. The folder text is the shared state. It is loaded from
 * and saved to application settings, used to list files, and prefixed to the chosen name to
 * rebuild the full path.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Tabotron.Composition;
using System.Threading;

namespace Tabotron.gui
{
    public partial class ChooseSong : Form
    {
        public ChooseSong()
        {
            InitializeComponent();
            this.txtFolder.Text = global::Tabotron.gui.Properties.Settings.Default.PtbDirectory;
            bindFileList();
        }

        /// <summary>
        /// The folder dialog runs on a separate STA thread, which that shell dialog requires. Join
        /// blocks this handler until the dialog closes.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            folderBrowserDialog1.SelectedPath = txtFolder.Text;
            Thread t = new Thread(this.DoWork);
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            // A trailing backslash is appended because bindFileList strips this text from full
            // paths and btnOK_Click concatenates it with the file name. Cancelling the dialog
            // saves the same folder again, as a path that already ends in one keeps just that one.
            this.txtFolder.Text = folderBrowserDialog1.SelectedPath.TrimEnd('\\') + @"\";
            global::Tabotron.gui.Properties.Settings.Default.PtbDirectory = this.txtFolder.Text;
            global::Tabotron.gui.Properties.Settings.Default.Save();
            bindFileList();
        }

        private void DoWork()
        {
            folderBrowserDialog1.ShowDialog();
        }

        /// <summary>
        /// Lists matching files one extension at a time, so entries are grouped as tot, ptb, gp3,
        /// gp4 and gp5. Each entry is the full path with the folder text removed, which leaves a
        /// bare file name when the folder ends in a backslash. A missing folder leaves the list
        /// empty.
        /// </summary>
        private void bindFileList()
        {
            lstFiles.Items.Clear();
            if (Directory.Exists(txtFolder.Text))
            {
                string[] files = Directory.GetFiles(txtFolder.Text, "*.tot");
                foreach (string file in files)
                {
                    lstFiles.Items.Add(file.Replace(txtFolder.Text, ""));
                }
                files = Directory.GetFiles(txtFolder.Text, "*.ptb");
                foreach (string file in files)
                {
                    lstFiles.Items.Add(file.Replace(txtFolder.Text, ""));
                }
                files = Directory.GetFiles(txtFolder.Text, "*.gp3");
                foreach (string file in files)
                {
                    lstFiles.Items.Add(file.Replace(txtFolder.Text, ""));
                }
                files = Directory.GetFiles(txtFolder.Text, "*.gp4");
                foreach (string file in files)
                {
                    lstFiles.Items.Add(file.Replace(txtFolder.Text, ""));
                }
                files = Directory.GetFiles(txtFolder.Text, "*.gp5");
                foreach (string file in files)
                {
                    lstFiles.Items.Add(file.Replace(txtFolder.Text, ""));
                }
            }
        }

        /// <summary>
        /// Requires a selection, then rebuilds the full path as folder text plus the listed name.
        /// The setup dialog is modal to this form and is disposed once it closes.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            if (lstFiles.SelectedIndex < 0)
            {
                MessageBox.Show("Please choose a PowerTab file");
                return;
            }

            SongSetup ss = new SongSetup(txtFolder.Text + lstFiles.SelectedItem);
            ss.ShowDialog(this);
            ss.Dispose();
        }

        /// <summary>
        /// Reuses the Next handler; the guard makes a double-click with nothing selected do
        /// nothing.
        /// </summary>
        private void lstFiles_DoubleClick(object sender, EventArgs e)
        {
            if (lstFiles.SelectedIndex > -1)
            {
                btnOK_Click(null, null);
            }
        }

    }
}
