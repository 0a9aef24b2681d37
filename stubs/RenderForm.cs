// Stand-in for SlimDX.Windows.RenderForm: the form that the sample framework renders into.
using System.Windows.Forms;

namespace SlimDX.Windows
{
    public class RenderForm : Form
    {
        public RenderForm(string text)
        {
            Text = text;
        }
    }
}
