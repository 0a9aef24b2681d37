/*
 * Runs one playback session in its own window. Each frame OnMainLoop reads the keyboard, then runs
 * Update unless paused, then runs Draw. Update advances the song clock elapsedSongMillis. While a
 * seek is held it steps the clock. Once the MP3 reports a position, it derives the clock from that
 * position. Otherwise it adds wall-clock ticks scaled by speed. The clock starts in a lead-in
 * before song time zero, and the MP3, if any, is started when the clock reaches m_mp3Begin. quit
 * stops the audio, saves the view orientation if it changed, and disposes the session.
 */
using System;
using System.Windows.Forms;
using SampleFramework;
using SlimDX.Direct3D9;
using SlimDX.DirectInput;
using SlimDX;
using Tabotron.Composition;
using System.Drawing;
using SlimDX.Windows;
using Mp3Sharp;

using Microsoft.DirectX.DirectSound;

using Mp3SharpNew;

using System.Collections.Generic;

namespace Tabotron.gui
{
    class SongPhase : Sample
    {

        /// <summary>
        /// Holds one display per instrument, in the order of the instruments array, and each
        /// display is given its index for layout.
        /// </summary>
        List<AbstractInstrumentDisplay> fbList = new List<AbstractInstrumentDisplay>();

        private float speed;
        private String speedString;

        private Song m_song;
        private AbstractInstrument[] m_instruments;

        /// <summary>
        /// Starting at -4000 ms gives four seconds of lead-in before the first note reaches time
        /// zero.
        /// </summary>
        long elapsedSongMillis = LEAD_IN_MILLIS;
        /// <summary>
        /// Holds the last MP3 position read. While it is 0, Update falls back to wall-clock timing.
        /// </summary>
        long elapsedMp3Millis = 0;
        /// <summary>
        /// A value of 0 means no reference time has been taken yet. The first Update then counts no
        /// elapsed time.
        /// </summary>
        long lastUpdateTicks = 0;
        /// <summary>
        /// Song ticks not yet counted as a whole millisecond; Update carries them to the next frame.
        /// </summary>
        long songTicksRemainder = 0;

        /// <summary>
        /// The projection uses a 45 degree field of view, aspect 1.0, and near and far planes at 1
        /// and 10000.
        /// </summary>
        protected Matrix projectionMatrix = Matrix.PerspectiveFovLH(AbstractInstrumentDisplay.ConvertDegreesToRadians(45), 1.0f, 1, 10000);
        long mp3Delay;

        String errorText;

        Microsoft.DirectX.DirectSound.Device soundDevice;
        StreamedMp3Sound sound;
        bool waitingToStart = false;
        /// <summary>
        /// Holds the song time at which the MP3 starts, which is the delay negated. A delay of 2000
        /// gives -2000, so the audio starts 2 s before song time zero.
        /// </summary>
        int m_mp3Begin;
        private const int LEAD_IN_MILLIS = -4000;

        public SongPhase(AbstractInstrument[] instruments, float startSpeed, Song song, string mp3File, int mp3DelayMillis, bool windowed)
            : this(instruments, startSpeed, song, windowed)
        {

            soundDevice = new Microsoft.DirectX.DirectSound.Device();
            soundDevice.SetCooperativeLevel(this.Window.Handle, Microsoft.DirectX.DirectSound.CooperativeLevel.Priority);
            this.mp3Delay = mp3DelayMillis;
            this.m_mp3Begin = -1 * mp3DelayMillis;
            sound = new StreamedMp3Sound(soundDevice, new Mp3SharpNew.Mp3Stream(mp3File));
            waitingToStart = true;
            // A delay longer than the lead-in would put the MP3 start before song time begins.
            // Song time is moved to that start point instead. Note the sign: a delay of 6000 gives
            // m_mp3Begin -6000, and elapsedSongMillis becomes -6000 too.
            if (m_mp3Begin < LEAD_IN_MILLIS)
            {
                elapsedSongMillis = m_mp3Begin;
            }
            this.Window.Disposed += new EventHandler(Window_Disposed);
        }

        /// <summary>
        /// Builds the window and device, then the displays, then the view and the keyboard, in that
        /// order.
        /// </summary>
        public SongPhase(AbstractInstrument[] instruments, float startSpeed, Song song, bool windowed)
        {
            // A stored "H" selects the horizontal view. Any other stored value selects the
            // vertical view.
            horizontal = Tabotron.gui.Properties.Settings.Default.ScreenOrientation.Equals("H");
            this.m_song = song;
            m_instruments = instruments;
            setSpeed(startSpeed);
            // Windowed mode uses 800x600. Fullscreen uses the current mode of adapter 0.
            if (windowed)
                Initialize("Tabotron", true, 800, 600);
            else
            {
                DisplayMode screenRes = Direct3D.GetAdapterDisplayMode(0);
                Initialize("Tabotron", false, screenRes.Width, screenRes.Height);
            }
            // One set of note textures is shared by every instrument display.
            fretTextures = new NoteTextures(this.Device);
            this.DeviceLost += new EventHandler(SongPhase_DeviceLost);
            this.DeviceReset += new EventHandler(SongPhase_DeviceReset);
            this.Window.HandleDestroyed += new EventHandler(Window_HandleDestroyed);
            for (int i = 0; i < m_instruments.Length; i++)
            {
                fbList.Add(AbstractInstrumentDisplay.getInstance(m_instruments[i], this.Device, fretTextures, i, m_instruments.Length, m_song));
            }


            // devicePrepare must follow the display loop, because setHorizontalView passes the
            // orientation to every display in fbList.
            devicePrepare();
            prepareInput();

        }

        private void Window_Disposed(object sender, EventArgs e)
        {
            quit();
        }

        private void devicePrepare()
        {
            // This runs again after a device reset so the render state and transforms are set once
            // more.
            Device.SetRenderState(RenderState.Ambient, Color.White.ToArgb());
            Device.SetTransform(TransformState.Projection, projectionMatrix);
            setHorizontalView(horizontal);
        }

        NoteTextures fretTextures;

        void SongPhase_DeviceReset(object sender, EventArgs e)
        {
            // The textures are rebuilt here because DeviceLost disposed them.
            fretTextures.createTextures(Device);
            devicePrepare();
        }

        void Window_HandleDestroyed(object sender, EventArgs e)
        {
            this.Dispose();
        }

        /// <summary>
        /// The base is disposed first, and then the keyboard, the per-instrument meshes and the
        /// shared note textures are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            ReleaseDevice();
            foreach (AbstractInstrumentDisplay afb in fbList)
            {
                afb.Dispose();
            }
            fretTextures.disposeAll();
        }

        void SongPhase_DeviceLost(object sender, EventArgs e)
        {
            fretTextures.disposeAll();
        }

        /// <summary>
        /// set up DirectInput keyboard reading
        /// </summary>
        private void prepareInput()
        {
            DirectInput.Initialize();
            // Exclusive foreground access means the keyboard is read only while this window has
            // focus.
            SlimDX.DirectInput.CooperativeLevel coopLevel = SlimDX.DirectInput.CooperativeLevel.Exclusive;
            coopLevel |= SlimDX.DirectInput.CooperativeLevel.Foreground;
            keyboard = new Device<KeyboardState>(SystemGuid.Keyboard);
            keyboard.SetCooperativeLevel(this.Window.Handle, coopLevel);
            keyboard.Properties.BufferSize = 8;
            keyboard.Acquire();
        }

        /// <summary>
        /// 1.0 is real time. 0.5 is 1/2 speed
        /// </summary>
        /// <param name="newSpeed"></param>
        void setSpeed(float newSpeed)
        {
            speed = newSpeed;
            // Formats the speed as fixed-point text, such as 0.95 becoming "0.95x Speed", which
            // Draw shows in the top-left corner.
            speedString = String.Format("{0:f}x Speed", speed);
        }

        public event EventHandler songQuit;

        private void quit()
        {
            // Setting sound to null afterwards makes a later quit skip the audio release.
            if (sound != null)
            {
                if (sound.Playing)
                {
                    sound.Stop();
                }
                sound.CloseStream();
                soundDevice.Dispose();
                sound = null;
            }
            // The orientation is written back only when it differs from the stored setting.
            if (horizontal != Tabotron.gui.Properties.Settings.Default.ScreenOrientation.Equals("H"))
            {
                Tabotron.gui.Properties.Settings.Default.ScreenOrientation = horizontal ? "H" : "V";
                Tabotron.gui.Properties.Settings.Default.Save();
            }
            this.Dispose();
        }

        /// <summary>
        /// Reads all currently pressed keys
        /// </summary>
        private void ReadImmediateData()
        {
            // Compares this frame's pressed keys with last frame's snapshot to raise press and
            // release events. On the first call keys is null, so the snapshot is only recorded. A
            // failed acquire, poll or read skips the frame and leaves the snapshot as it was.
            Result result = keyboard.Acquire();
            if (result.IsFailure)
                return;

            // get the new data
            result = keyboard.Poll();
            if (result.IsFailure)
                return;
            KeyboardState data = keyboard.GetCurrentState();
            // GetCurrentState returns the state itself, so its success is checked through
            // Result.Last.
            if (Result.Last.IsFailure)
                return;

            KeyCollection pressedKeys = data.PressedKeys;

            if (keys != null)
            {
                foreach (Key k in pressedKeys)
                {
                    if (!keys.Contains(k))
                    {
                        keyPressed(k);
                    }
                }
                foreach (Key k in keys)
                {
                    if (!pressedKeys.Contains(k))
                    {
                        keyReleased(k);
                    }
                }
            }
            keys = pressedKeys;
        }

        /// <summary>
        /// Reads buffered data
        /// </summary>
        private void handleKeys()
        {
            // Replays each buffered keyboard event through keyPressed and keyReleased, in the
            // order the events were buffered.
            Result result = keyboard.Acquire();
            if (result.IsFailure)
                return;

            // get the new data
            result = keyboard.Poll();
            if (result.IsFailure)
                return;
            BufferedDataCollection<KeyboardState> states = keyboard.GetBufferedData();
            if (Result.Last.IsFailure)
                return;

            // parse and output all returned data
            foreach (BufferedData<KeyboardState> state in states)
            {
                foreach (Key pressedKey in state.Data.PressedKeys)
                {
                    keyPressed(pressedKey);
                }
                foreach (Key releasedKey in state.Data.ReleasedKeys)
                {
                    keyReleased(releasedKey);
                }
            }
        }


        private void keyReleased(Key released)
        {
            // Releasing any key clears the on-screen error message.
            errorText = null;
            // When seeking ends, the audio is moved to the new song time. If the seek went past
            // the end, the session ends. If the seek went back before the MP3 start, playback is
            // rearmed so it starts when song time reaches that point again. The wall-clock
            // reference is reset, so the time spent seeking is not counted as elapsed.
            if (released == Key.LeftArrow || released == Key.RightArrow)
            {
                m_fastForwardOrReverse = 0;
                lastUpdateTicks = DateTime.Now.Ticks;
                if (elapsedSongMillis > m_song.getSongLengthInMilliseconds())
                {
                    quit();
                    return;
                }
                else if (sound != null)
                {
                    // If the clock is exactly at m_mp3Begin, this takes the rewind path, and
                    // Update starts the audio on the next frame.
                    if (elapsedSongMillis > m_mp3Begin)
                    {
                        sound.SetMillis(songMillisToMp3Millis(elapsedSongMillis));
                        sound.Play();
                    }
                    else
                    {
                        sound.Rewind();
                        waitingToStart = true;
                    }
                }
            }
        }

        private void keyPressed(Key pressed)
        {
            switch (pressed)
            {
                case Key.Escape:
                    quit();
                    break;
                case Key.DownArrow:
                    if (sound != null)
                    {
                        // While an MP3 is loaded, the speed stays fixed at the value given to the
                        // constructor.
                        errorText = "Cannot use arrows with MP3 playback";
                        return;
                    }
                    // Each press changes the speed by 0.05. The new value also changes how
                    // songMillisToMp3Millis and Update scale time.
                    setSpeed(speed - 0.05f);
                    break;
                case Key.UpArrow:
                    if (sound != null)
                    {
                        errorText = "Cannot use arrows with MP3 playback";
                        return;
                    }
                    setSpeed(speed + 0.05f);
                    break;
                case Key.H:
                    setHorizontalView(!horizontal);
                    break;
                case Key.L:
                    foreach (AbstractInstrumentDisplay af in fbList)
                    {
                        af.incrementLighting();
                    }
                    break;
                case Key.RightArrow:
                    // While the key is held, every Update moves the clock by 500 ms. The audio is
                    // stopped until keyReleased moves it to the new position.
                    m_fastForwardOrReverse = 500;
                    if (sound != null)
                    {
                        sound.Stop();
                    }
                    break;
                case Key.LeftArrow:
                    m_fastForwardOrReverse = -500;
                    if (sound != null)
                    {
                        sound.Stop();
                    }
                    break;
                case Key.Space:
                    togglePause();
                    break;
            }
        }

        private void togglePause()
        {
            m_paused = !m_paused;
            if (m_paused == false)
            {
                // Once the MP3 has started, the clock follows its position, so resuming the audio
                // is enough. Before that, the wall-clock reference is reset so the paused time is
                // not counted.
                if (sound != null && elapsedMp3Millis > 0)
                {
                    sound.Resume();
                }
                else
                {
                    lastUpdateTicks = DateTime.Now.Ticks;
                }
            }
            else
            {
                // pausing
                if (sound != null)
                {
                    if (sound.Playing)
                    {
                        sound.Pause();
                    }
                }
            }
        }
        private bool m_paused = false;

        /// <summary>
        /// Holds the milliseconds added to the clock each Update. A value of 0 means no seek is
        /// active.
        /// </summary>
        private long m_fastForwardOrReverse;

        bool horizontal;

        public void setHorizontalView(bool horizontalView)
        {
            Matrix view;
            horizontal = horizontalView;
            foreach (AbstractInstrumentDisplay af in fbList)
            {
                af.setHorizontalView(horizontalView);
            }
            int numInstruments = fbList.Count;
            // The camera rises with the instrument count: 200 for up to two instruments, plus 90
            // for each extra one, so four instruments give 380.
            float height = 200;
            if (numInstruments > 2)
            {
                // treble/bass/drums/keysB/keys
                height += (numInstruments - 2) * 90.0f;
            }
            if (horizontal)
            {
                // Horizontal view uses +X as the camera's up vector, which turns the lanes
                // sideways on screen.
                view = Matrix.LookAtLH(new Vector3(0.0f, height, -80.0f), new Vector3(0f, 0f, -70.0f), new Vector3(1, 0, 0));
            }
            else
            {
                view = Matrix.LookAtLH(new Vector3(0.0f, height, 40), new Vector3(0f, 0f, -70.0f), Vector3.UnitY);
            }
            Device.SetTransform(TransformState.View, view);
        }

        KeyCollection keys;
        
        /// <summary>
        /// As we run through the main loop, we'll use this to update the game state and make draw calls.
        /// </summary>
        /// <param name="e">
        /// An <see cref="EventArgs"/> that contains the event data.
        /// </param>
        protected override void 
        OnMainLoop(EventArgs e)
        {
            // Input is read and the scene drawn even while paused, so Space can still unpause.
            ReadImmediateData();
            if (!m_paused)
            {
                Update();
            }
            Draw();
        }

        public long songMillisToMp3Millis(long songMillis)
        {
            // Example with a 2000 ms delay at speed 0.5: song time 1000 maps to (1000+2000)/0.5 =
            // 6000 ms in the MP3.
            return (long)((songMillis + this.mp3Delay) / speed );
        }

        public long mp3MillisToSongMillies(long mp3Millis)
        {
            // This is the inverse of songMillisToMp3Millis: 6000 * 0.5 - 2000 = 1000.
            return (long)(mp3Millis * speed - this.mp3Delay);
        }

        /// <summary>
        /// Update the positions of the note line based upon the length of time since the last update
        /// </summary>
        public void
        Update()
        {
            // The sources are tried in order: a held seek first, then the MP3 position once it is
            // above 0, then scaled wall-clock time.
            if (sound != null)
            {
                elapsedMp3Millis = sound.getCurrentMillis();
            }
            if (m_fastForwardOrReverse != 0)
            {
                elapsedSongMillis += m_fastForwardOrReverse;
            }
            else if (elapsedMp3Millis > 0)
            {
                elapsedSongMillis = mp3MillisToSongMillies(elapsedMp3Millis);
            }
            else
            {
                long newTicks = DateTime.Now.Ticks;
                if (lastUpdateTicks == 0)
                {
                    // initial update
                    lastUpdateTicks = newTicks;
                }
                // DateTime ticks are 100 ns units, so dividing by 10000 gives ms. At speed 0.5,
                // 20000 ticks (2 ms) add 1 ms; what is left of a ms counts in the next frame.
                long songTicks = (long)((newTicks - lastUpdateTicks) * speed) + songTicksRemainder;
                elapsedSongMillis += songTicks / 10000;
                songTicksRemainder = songTicks % 10000;
                lastUpdateTicks = newTicks;
                // The MP3 is started only from this wall-clock branch, once the lead-in clock
                // reaches m_mp3Begin.
                if (waitingToStart == true && elapsedSongMillis >= m_mp3Begin)
                {
                    sound.Play();
                    waitingToStart = false;
                }
            }
            // Passing the song length ends the session, whichever branch moved the clock.
            if (elapsedSongMillis > m_song.getSongLengthInMilliseconds())
            {
                quit();
            }
        }

        /// <summary>
        /// Draw the note line with the current state
        /// </summary>
        public void
        Draw()
        {
            // Device is null after disposal, so nothing is drawn.
            if (Device == null)
                return;

            // Clear the backbuffer to a blue color, and clear the depth buffer as well.
            Device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Navy, 1.0f, 0);
            // Begin the scene

            Device.BeginScene();
            foreach (AbstractInstrumentDisplay af in fbList)
            {
                // Each display gets the same song time and positions its notes relative to it.
                af.Draw(Device, elapsedSongMillis);
            }

            // The font is created and disposed every frame.
            System.Drawing.Font font = new System.Drawing.Font("Arial", 10.0f);
            SlimDX.Direct3D9.Font directXFont = new SlimDX.Direct3D9.Font(Device, font);
            directXFont.DrawString(null, speedString, 10, 10, Color.Black);
            if (errorText != null)
            {
                directXFont.DrawString(null, errorText, 100, 100, Color.Red);
            }
            Device.EndScene();
            // Present the scene
            if (Device.Present() == SlimDX.Direct3D9.ResultCode.DeviceLost)
                // If the device was lost, do not render until we get it back
                this.IsDeviceLost = true;

            directXFont.Dispose();
            font.Dispose();
        }

        /// <summary>
        /// Setting keyboard to null means a second call skips the release.
        /// </summary>
        private void ReleaseDevice()
        {
            // Release our keyboard
            if (keyboard != null)
            {
                keyboard.Unacquire();
                keyboard.Dispose();
            }
            keyboard = null;
        }

        private Device<KeyboardState> keyboard;
    }
}
