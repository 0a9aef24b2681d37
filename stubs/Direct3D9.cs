// Stand-in for SlimDX's Direct3D 9: a plain renderer with no mesh geometry and no lighting. It
// paints with System.Drawing into a back-buffer image of its window: a subset of a mesh is a small
// square where the world transform's origin lands, showing the set texture's image or else the
// material's Ambient colour; text and Clear go to the current render target.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SlimDX.Direct3D9
{
    public enum RenderState { Ambient }
    public enum TransformState { World, View, Projection }
    [Flags] public enum ClearFlags { Target = 1, ZBuffer = 2 }
    public enum Usage { RenderTarget }
    public enum Format { X8R8G8B8 }
    public enum Pool { Default }
    public enum MeshFlags { SystemMemory }

    public static class ResultCode
    {
        public static readonly Result DeviceLost = new Result(unchecked((int)0x88760868));
    }

    public struct DisplayMode
    {
        public int Width, Height;
    }

    public static class Direct3D
    {
        /// <summary>
        /// The primary screen's size.
        /// </summary>
        public static DisplayMode GetAdapterDisplayMode(int adapter)
        {
            return new DisplayMode() { Width = Screen.PrimaryScreen.Bounds.Width, Height = Screen.PrimaryScreen.Bounds.Height };
        }
    }

    public class Device : IDisposable
    {
        /// <summary>
        /// The side of the square that a subset is painted as, in pixels.
        /// </summary>
        private const int SUBSET_SIZE = 32;

        private Control m_window;
        private Surface m_backBuffer;
        private Surface m_renderTarget;
        private Matrix[] m_transforms = { Matrix.Translation(0, 0, 0), Matrix.Translation(0, 0, 0), Matrix.Translation(0, 0, 0) };
        private Texture m_texture;
        private DateTime m_lastPresent = DateTime.MinValue;

        public Material Material { get; set; }

        /// <summary>
        /// Raised for each painted subset with its texture, its colour and the centre of its square.
        /// </summary>
        public event Action<Texture, Color4, PointF> SubsetDrawn;

        internal Device(Control window)
        {
            m_window = window;
            m_backBuffer = m_renderTarget = new Surface(new Bitmap(Math.Max(1, window.ClientSize.Width), Math.Max(1, window.ClientSize.Height)));
        }

        public void SetRenderState(RenderState state, int value)
        {
        }

        public void SetTransform(TransformState state, Matrix value)
        {
            m_transforms[(int)state] = value;
        }

        public void SetTexture(int stage, Texture texture)
        {
            m_texture = texture;
        }

        public Surface GetRenderTarget(int index)
        {
            return m_renderTarget;
        }

        public void SetRenderTarget(int index, Surface target)
        {
            m_renderTarget = target;
        }

        public void Clear(ClearFlags flags, Color color, float z, int stencil)
        {
            if ((flags & ClearFlags.Target) != 0)
            {
                using (Graphics g = Graphics.FromImage(m_renderTarget.Image))
                {
                    g.Clear(color);
                }
            }
        }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        /// <summary>
        /// Copies the back buffer into the window at most once a vertical retrace (60 a second);
        /// a minimized window loses the device.
        /// </summary>
        public Result Present()
        {
            TimeSpan wait = m_lastPresent.AddSeconds(1 / 60.0) - DateTime.Now;
            if (wait > TimeSpan.Zero)
            {
                System.Threading.Thread.Sleep(wait);
            }
            m_lastPresent = DateTime.Now;
            Form form = m_window as Form;
            if (form != null && form.WindowState == FormWindowState.Minimized)
            {
                return ResultCode.DeviceLost;
            }
            using (Graphics g = m_window.CreateGraphics())
            {
                g.DrawImageUnscaled(m_backBuffer.Image, 0, 0);
            }
            return Result.Last;
        }

        internal void drawSubset()
        {
            float w;
            PointF clip = (m_transforms[(int)TransformState.World] * m_transforms[(int)TransformState.View] * m_transforms[(int)TransformState.Projection]).projectOrigin(out w);
            if (w <= 0)
            {
                return;
            }
            Bitmap target = m_renderTarget.Image;
            PointF centre = new PointF((clip.X + 1) / 2 * target.Width, (1 - clip.Y) / 2 * target.Height);
            RectangleF square = new RectangleF(centre.X - SUBSET_SIZE / 2, centre.Y - SUBSET_SIZE / 2, SUBSET_SIZE, SUBSET_SIZE);
            using (Graphics g = Graphics.FromImage(target))
            {
                if (m_texture != null)
                {
                    g.DrawImage(m_texture.Image, square);
                }
                else
                {
                    using (Brush brush = new SolidBrush(Material.Ambient.toColor()))
                    {
                        g.FillRectangle(brush, square);
                    }
                }
            }
            if (SubsetDrawn != null)
            {
                SubsetDrawn(m_texture, Material.Ambient, centre);
            }
        }

        public void Dispose()
        {
            m_backBuffer.Image.Dispose();
        }
    }

    /// <summary>
    /// An image to draw into; disposing it leaves the image to its owner.
    /// </summary>
    public class Surface : IDisposable
    {
        internal Bitmap Image;

        internal Surface(Bitmap image)
        {
            Image = image;
        }

        public void Dispose()
        {
        }
    }

    public class Texture : IDisposable
    {
        internal Bitmap Image;

        public Texture(Device device, int width, int height, int levelCount, Usage usage, Format format, Pool pool)
        {
            Image = new Bitmap(width, height);
        }

        private Texture(Bitmap image)
        {
            Image = image;
        }

        /// <summary>
        /// Reads the whole image, so the caller may close its stream.
        /// </summary>
        public static Texture FromStream(Device device, Stream stream)
        {
            using (Bitmap image = new Bitmap(stream))
            {
                return new Texture(new Bitmap(image));
            }
        }

        public Surface GetSurfaceLevel(int level)
        {
            return new Surface(Image);
        }

        public void Dispose()
        {
            Image.Dispose();
        }
    }

    public struct Material
    {
        public Color4 Ambient, Diffuse;
    }

    public class ExtendedMaterial
    {
        public Material MaterialD3D;
        public string TextureFileName;
    }

    /// <summary>
    /// A model read from a stream; the stand-in keeps no geometry: one subset, white, untextured.
    /// </summary>
    public class Mesh : IDisposable
    {
        private Device m_device;

        public static Mesh FromStream(Device device, Stream stream, MeshFlags flags)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            return new Mesh() { m_device = device };
        }

        public ExtendedMaterial[] GetMaterials()
        {
            return new ExtendedMaterial[] { new ExtendedMaterial() { MaterialD3D = new Material() { Diffuse = new Color4(1, 1, 1) } } };
        }

        public void DrawSubset(int subset)
        {
            m_device.drawSubset();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Writes text with a System.Drawing font into the device's current render target; disposing
    /// it leaves the font to its owner.
    /// </summary>
    public class Font : IDisposable
    {
        private Device m_device;
        private System.Drawing.Font m_font;

        public Font(Device device, System.Drawing.Font font)
        {
            m_device = device;
            m_font = font;
        }

        public void DrawString(object sprite, string text, int x, int y, Color color)
        {
            using (Graphics g = Graphics.FromImage(m_device.GetRenderTarget(0).Image))
            using (Brush brush = new SolidBrush(color))
            {
                g.DrawString(text, m_font, brush, x, y);
            }
        }

        public void Dispose()
        {
        }
    }
}
