// Stand-in for SlimDX's DirectInput keyboard: there is no input device here, so the keyboard
// listens to the key events of the window that SetCooperativeLevel names.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace SlimDX.DirectInput
{
    /// <summary>
    /// The keys that Tabotron reads, valued as the window's key codes.
    /// </summary>
    public enum Key
    {
        Escape = Keys.Escape, UpArrow = Keys.Up, DownArrow = Keys.Down, LeftArrow = Keys.Left,
        RightArrow = Keys.Right, Space = Keys.Space, H = Keys.H, L = Keys.L
    }

    [Flags]
    public enum CooperativeLevel { Exclusive = 1, Foreground = 2 }

    public static class DirectInput
    {
        public static void Initialize()
        {
        }
    }

    public static class SystemGuid
    {
        public static readonly Guid Keyboard = new Guid("6f1d2b61-d5a0-11cf-bfc7-444553540000");
    }

    public class KeyCollection : Collection<Key>
    {
    }

    public class KeyboardState
    {
        public KeyCollection PressedKeys = new KeyCollection();
        public KeyCollection ReleasedKeys = new KeyCollection();
    }

    public class BufferedData<T>
    {
        public T Data;
    }

    public class BufferedDataCollection<T> : Collection<BufferedData<T>>
    {
    }

    public class DeviceProperties
    {
        public int BufferSize;
    }

    public class Device<T> : IDisposable where T : KeyboardState, new()
    {
        private Control m_window;
        private List<Key> m_held = new List<Key>();
        private BufferedDataCollection<T> m_buffered = new BufferedDataCollection<T>();

        public DeviceProperties Properties = new DeviceProperties();

        public Device(Guid device)
        {
        }

        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level)
        {
            m_window = Control.FromHandle(windowHandle);
            m_window.KeyDown += window_KeyDown;
            m_window.KeyUp += window_KeyUp;
        }

        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            Key key = (Key)e.KeyCode;
            if (Enum.IsDefined(typeof(Key), key) && !m_held.Contains(key))
            {
                m_held.Add(key);
                buffer(key, true);
            }
        }

        private void window_KeyUp(object sender, KeyEventArgs e)
        {
            Key key = (Key)e.KeyCode;
            if (m_held.Remove(key))
            {
                buffer(key, false);
            }
        }

        /// <summary>
        /// Keeps a press or release for GetBufferedData while the buffer has room.
        /// </summary>
        private void buffer(Key key, bool pressed)
        {
            T state = new T();
            (pressed ? state.PressedKeys : state.ReleasedKeys).Add(key);
            if (m_buffered.Count < Properties.BufferSize)
            {
                m_buffered.Add(new BufferedData<T>() { Data = state });
            }
        }

        public Result Acquire()
        {
            return Result.Last;
        }

        public Result Poll()
        {
            return Result.Last;
        }

        /// <summary>
        /// The keys held now.
        /// </summary>
        public T GetCurrentState()
        {
            T state = new T();
            foreach (Key key in m_held)
            {
                state.PressedKeys.Add(key);
            }
            return state;
        }

        /// <summary>
        /// The presses and releases since the last call.
        /// </summary>
        public BufferedDataCollection<T> GetBufferedData()
        {
            BufferedDataCollection<T> data = m_buffered;
            m_buffered = new BufferedDataCollection<T>();
            return data;
        }

        public Result Unacquire()
        {
            return Result.Last;
        }

        public void Dispose()
        {
            if (m_window != null)
            {
                m_window.KeyDown -= window_KeyDown;
                m_window.KeyUp -= window_KeyUp;
            }
        }
    }
}
