// Stand-in for Managed DirectSound's Device: these machines have no sound output, so it keeps no
// state; StreamedMp3Sound times the MP3 by itself.
using System;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel { Priority }

    public class Device : IDisposable
    {
        public void SetCooperativeLevel(Control owner, CooperativeLevel level)
        {
        }

        public void SetCooperativeLevel(IntPtr ownerHandle, CooperativeLevel level)
        {
        }

        public void Dispose()
        {
        }
    }
}
