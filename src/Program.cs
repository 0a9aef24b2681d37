/*
 * Entry point that runs the song picker form on an STA thread. It also holds two MP3 helpers: one
 * reads a stream to its end and prints the byte count, and the other plays a stream through
 * DirectSound for thirty seconds.
 */
using System;
using System.Windows.Forms;
using Tabotron.Composition;
using System.IO;



namespace Tabotron.gui
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
		[STAThread]
		static void Main()
		{
            Application.Run(new ChooseSong());
		}

        private static void testMp3()
        {
            System.IO.Stream mp3Stream = new Mp3SharpNew.Mp3Stream(@"C:\Documents and Settings\User\My Documents\personal\band\mp3s\Rihanna - Final Goodbye.mp3");
            // Reads in 512-byte chunks until Read returns 0, adding up the bytes each call
            // returns.
            int BUFF_SIZE = 512;
            
            byte[] buff = new byte[BUFF_SIZE];
            int readSize = -1;
            int totalRead = 0;
            while (readSize != 0)
            {
                readSize = mp3Stream.Read(buff, 0, buff.Length);
                totalRead += readSize;
            }
            Console.WriteLine("Read a total of " + totalRead + " bytes.");
        }

        private static void testMp3WithSound()
        {
            Form f = new Form();
            f.Show();
            Microsoft.DirectX.DirectSound.Device dev = new Microsoft.DirectX.DirectSound.Device();
            // Priority level ties the sound device to the form just shown. The helper then sleeps
            // 30 seconds while the sound plays, then stops it and disposes the device.
            dev.SetCooperativeLevel(f, Microsoft.DirectX.DirectSound.CooperativeLevel.Priority);
            Mp3Sharp.StreamedMp3Sound sm3s = new Mp3Sharp.StreamedMp3Sound(dev, 
                new Mp3SharpNew.Mp3Stream(@"C:\Documents and Settings\User\My Documents\personal\other practice\Cancion del Mariachi.mp3"));
            sm3s.Play();
            System.Threading.Thread.Sleep(30000);
            sm3s.Stop();
            dev.Dispose();
        }
    }
}
