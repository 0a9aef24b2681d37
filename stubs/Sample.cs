// Stand-in for the SlimDX sample framework's Sample class: opens a RenderForm with a Direct3D
// device for it, pumps the window's messages and calls OnMainLoop until the window is gone.
using System;
using System.Threading;
using System.Windows.Forms;
using SlimDX.Direct3D9;
using SlimDX.Windows;

namespace SampleFramework
{
    public class Sample : IDisposable
    {
        private bool m_disposed = false;

        public Device Device { get; private set; }

        public RenderForm Window { get; private set; }

        public bool IsDeviceLost { get; set; }

        public event EventHandler DeviceLost;
        public event EventHandler DeviceReset;

        /// <summary>
        /// A window with the given client size: borderless and full screen when not windowed.
        /// </summary>
        protected void Initialize(string title, bool windowed, int width, int height)
        {
            Window = new RenderForm(title);
            Window.ClientSize = new System.Drawing.Size(width, height);
            if (!windowed)
            {
                Window.FormBorderStyle = FormBorderStyle.None;
                Window.WindowState = FormWindowState.Maximized;
            }
            Device = new Device(Window);
        }

        public void Run()
        {
            Window.Show();
            while (!m_disposed)
            {
                Application.DoEvents();
                if (m_disposed)
                {
                    break;
                }
                if (IsDeviceLost)
                {
                    // wait for the window to be restored, then reset the device
                    if (Window.WindowState == FormWindowState.Minimized)
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    if (DeviceLost != null) DeviceLost(this, EventArgs.Empty);
                    if (DeviceReset != null) DeviceReset(this, EventArgs.Empty);
                    IsDeviceLost = false;
                }
                OnMainLoop(EventArgs.Empty);
            }
        }

        protected virtual void OnMainLoop(EventArgs e)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Closes the window and the device once, however often it is called.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            Device device = Device;
            Device = null;
            Window.Dispose();
            device.Dispose();
        }
    }
}
