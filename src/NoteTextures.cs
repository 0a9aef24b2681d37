/*
 * Pre-renders one 128×128 label texture per fret value, in two background colours. It points the
 * device's render target at each texture in turn and draws the text with a Direct3D font.
 * createTextures saves the device's original render target before this work and restores it
 * afterwards. Lookups send -1 and anything above 24 to the last slot, and disposeAll releases both
 * sets.
 */
using SlimDX.Direct3D9;
using System.Drawing;
using Tabotron.Composition;

namespace Tabotron.gui
{
    class NoteTextures
    {
        public NoteTextures(Device dev)
        {
            this.createTextures(dev);
        }

        /// <summary>
        /// The current render target is saved because buildFretTexture redirects the target to each
        /// new texture. Restoring it returns drawing to the original target, and the reference
        /// obtained from GetRenderTarget is then released.
        /// </summary>
        public void createTextures(Device dev)
        {
            Surface oldTarget = dev.GetRenderTarget(0);
            // Indices 0 to 24 hold fret numbers, and the last slot, 25, shows "x".
            this.fretTextures = new Texture[26];
            this.fretBendTextures = new Texture[26];
            for (int i = 0; i < this.fretTextures.Length; i++)
            {
                // String concatenation gives decimal text, so slots 0 to 9 get one character and
                // 10 to 24 get two.
                string fretText = "" + i;
                if (i == this.fretTextures.Length - 1)
                {
                    fretText = "x";
                }

                this.fretTextures[i] = this.buildFretTexture(fretText, dev, Color.Black);
                this.fretBendTextures[i] = this.buildFretTexture(fretText, dev, Color.Green);
            }

            
            
            dev.SetRenderTarget(0, oldTarget);
            oldTarget.Dispose();
        }

        Color textColor = Color.White;
        Color noteColor = Color.Black;
        Texture[] fretTextures;
        Texture[] fretBendTextures;

        /// <summary>
        /// Renders fretText into a new render-target texture cleared to backColor. One-character
        /// text uses the 40-point font at (34, 30), and longer text uses the 25-point font at (28,
        /// 34). Both fonts are created and disposed on every call.
        /// </summary>
        private Texture buildFretTexture(string fretText, Device dev, Color backColor)
        {
            System.Drawing.Font gdiFont1 = new System.Drawing.Font(FontFamily.GenericSansSerif, 40);
            System.Drawing.Font gdiFont2 = new System.Drawing.Font(FontFamily.GenericSansSerif, 25);

            SlimDX.Direct3D9.Font textFont = new SlimDX.Direct3D9.Font(dev, gdiFont1);
            SlimDX.Direct3D9.Font textFont2 = new SlimDX.Direct3D9.Font(dev, gdiFont2);

            Texture fretTexture = new Texture(dev, 128, 128, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);
            Surface fretSurface = fretTexture.GetSurfaceLevel(0);
            dev.SetRenderTarget(0, fretSurface);
            dev.Clear(ClearFlags.Target | ClearFlags.ZBuffer, backColor, 1.0f, 0);
            dev.BeginScene();
            if (fretText.Length == 1)
            {
                textFont.DrawString(null, fretText, 34, 30, Color.BlanchedAlmond);
            }
            else
            {
                textFont2.DrawString(null, fretText, 28, 34, Color.BlanchedAlmond);
            }
            dev.EndScene();
            // Only the surface reference and fonts are released here; the texture itself goes back
            // to the caller.
            fretSurface.Dispose();
            textFont.Dispose();
            textFont2.Dispose();
            gdiFont1.Dispose();
            gdiFont2.Dispose();

            return fretTexture;
        }




        /// <summary>
        /// Fret numbers 0 to 24 map to their own slot, while -1 and values above 24 share the "x"
        /// slot.
        /// </summary>
        public Texture getFretTexture(int fret)
        {
            if (fret == -1 || fret > 24) // A hack! 
            {
                return this.fretTextures[this.fretTextures.Length - 1];
            }
            return this.fretTextures[fret];
        }

        public Texture getBendFretTexture(int fret)
        {
            if (fret == -1 || fret > 24) // A hack! 
            {
                // The index comes from fretTextures.Length, but both arrays have 26 slots, so this
                // still picks the bend array's last slot.
                return this.fretBendTextures[this.fretTextures.Length - 1];
            }
            return this.fretBendTextures[fret];
        }


        public Texture getDrumTexture(DrumNote.DRUM_NOTE_TYPE noteType, DrumNote.NOTE_MODIFIER noteMod)
        {
            return null;
        }

        /// <summary>
        /// Both the black fret textures and the bend textures are released here.
        /// </summary>
        public void  disposeAll()
        {
            foreach(Texture oneTexture in this.fretTextures)
            {
                oneTexture.Dispose();
            }
            foreach(Texture oneTexture in this.fretBendTextures)
            {
                oneTexture.Dispose();
            }
        }
    }
}
