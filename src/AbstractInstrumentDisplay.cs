/*
 * Renders one instrument's scrolling lane in a Direct3D scene. Each frame, Draw issues background,
 * beat bars, notes in a time window and the now bar in that order, and subclasses supply those
 * four concrete draw steps. Time maps linearly to depth, so later events sit further along
 * negative Z. getInstance picks the concrete display from the instrument's runtime type. loadModel
 * registers each mesh's textures and materials in two maps that drawMesh reads later, and drawMesh
 * shifts every mesh sideways by a lane offset fixed in the constructor.
 */
using System;
using System.Collections.Generic;
using SlimDX.Direct3D9;
using SlimDX;
using Tabotron.Composition;
using System.Reflection;
using System.IO;

namespace Tabotron.gui
{
    abstract class AbstractInstrumentDisplay
    {
        /// <summary>
        /// Width of one lane in world units. The constructor multiplies the centred lane index by
        /// it, so changing it changes the spacing between lanes.
        /// </summary>
        public static float displayWidth = 70;

        /// <summary>
        /// How far ahead, in ms, notes and beat bars are drawn. It is also the divisor in
        /// getZforMillis, so it sets both the window and the depth scale.
        /// </summary>
        protected const long millisecondsToShow = 4000;
        /// <summary>
        /// incrementLighting steps through these modes in declaration order; subclasses read
        /// m_currentLighting to apply them.
        /// </summary>
        protected enum LIGHTING { none, both, boardOnly, notesOnly };
        protected LIGHTING m_currentLighting = LIGHTING.none;
        private const float farthestZ = -220;

        /// <summary>
        /// Translation applied after every world matrix in drawMesh, placing this instrument's lane
        /// on the X axis.
        /// </summary>
        private Matrix m_fretboardXOffset;
        protected abstract void drawNowBar(Device device);       
        protected abstract void drawBackground(Device device);
        protected abstract void drawNote(Device device, AbstractNote note, float zoffset);
        protected abstract void drawBeatBar(Device device, int beat, float zoffset);

        protected AbstractInstrument m_inst;
        protected Song m_song;
        protected NoteTextures fretTextures;
        protected Dictionary<Mesh, Texture[]> meshTextureMap = new Dictionary<Mesh, Texture[]>();
        protected Dictionary<Mesh, Material[]> meshMaterialMap = new Dictionary<Mesh, Material[]>();
        /// <summary>
        /// drawNotes resets this to false before any drawNote call, so a value set while drawing
        /// reflects the current frame only.
        /// </summary>
        protected bool noteNow;
        /// <summary>
        /// Recomputed on each drawNotes pass. hasMoreNotes returns the value from the most recent
        /// Draw, which is false before the first one.
        /// </summary>
        private bool m_hasMoreNotes;
        protected bool horizontal = false;

        public AbstractInstrumentDisplay(AbstractInstrument inst, NoteTextures tex, int instrumentIndex, int shownInstruments, Song song)
        {
            this.m_inst = inst;
            this.m_song = song;
            this.fretTextures = tex;
            // The index is centred on the middle of the shown lanes and negated; 2f forces float
            // division. With 3 lanes the centre is 1, so index 0 gets +70, index 1 gets 0 and
            // index 2 gets -70. With 2 lanes the centre is 0.5, giving +35 and -35.
            this.m_fretboardXOffset = Matrix.Translation((-(instrumentIndex - (shownInstruments - 1) / 2f)) * AbstractInstrumentDisplay.displayWidth, 0, 0);
        }


        public bool getHorizontalView()
        {
            return this.horizontal;
        }

        /// <summary>
        /// Linear time-to-depth mapping: millisecondsToShow (4000 ms) ahead maps to farthestZ
        /// (-220), 0 ms to 0, and -400 ms to +22.
        /// </summary>
        public float getZforMillis(long millis)
        {
            // Float division gives -0.055 units per millisecond, so 1000 ms ahead lands at -55.
            return (AbstractInstrumentDisplay.farthestZ / AbstractInstrumentDisplay.millisecondsToShow)*millis;
        }

        public virtual void setHorizontalView(bool horizontalView)
        {

            this.horizontal = horizontalView;
        }
        
        /// <summary>
        /// Advances the lighting mode one step and wraps from notesOnly back to none.
        /// </summary>
        public void incrementLighting()
        {
            switch (this.m_currentLighting)
            {
                case LIGHTING.none: this.m_currentLighting = LIGHTING.both; break;
                case LIGHTING.both: this.m_currentLighting = LIGHTING.boardOnly; break;
                case LIGHTING.boardOnly: this.m_currentLighting = LIGHTING.notesOnly; break;
                case LIGHTING.notesOnly: this.m_currentLighting = LIGHTING.none; break;
                default: break;
            }
        }

        /// <summary>
        /// elapsedSongMillis is the playback position that both timed passes measure their window
        /// and depth from.
        /// </summary>
        public void Draw(Device device, long elapsedSongMillis)
        {
            drawBackground(device);
            drawBeatBars(device, elapsedSongMillis);
            drawNotes(device, elapsedSongMillis);
            drawNowBar(device);
            
        }

        public bool hasMoreNotes()
        {
            return m_hasMoreNotes;
        }

        /// <summary>
        /// Every note time is checked. Times strictly between 400 ms behind now and
        /// millisecondsToShow ahead are drawn at getZforMillis(time - now), so just-passed notes
        /// get a small positive Z before dropping out. With now = 10000, a note at 9700 draws at Z
        /// 16.5, while notes at 9600 and at 14000 are skipped because both bounds are exclusive.
        /// </summary>
        private void drawNotes(Device device, long elapsedSongMillis)
        {
            noteNow = false;
            // m_hasMoreNotes is set true only by note times still ahead of now.
            m_hasMoreNotes = false;

            // it would be better to just grab the notes from the list that we are interested in, rather than iterate over each one.
            foreach (long noteTimeMillis in m_inst.getNoteEventMillis())
            {
                if (noteTimeMillis > elapsedSongMillis - 400 && noteTimeMillis < elapsedSongMillis + AbstractInstrumentDisplay.millisecondsToShow)
                {

                    foreach (AbstractNote note in m_inst.getNotesAtMillis(noteTimeMillis))
                    {
                        drawNote(device, note, this.getZforMillis(noteTimeMillis - elapsedSongMillis));
                    }
                }
                // This check is separate from the drawing window, so notes more than
                // millisecondsToShow ahead still count as upcoming.
                if (noteTimeMillis > elapsedSongMillis)
                {
                    m_hasMoreNotes = true;
                }
            }

        }

        /// <summary>
        /// Uses the same exclusive window as drawNotes over the song's beat map, passing the beat
        /// value stored for each time to drawBeatBar together with its depth.
        /// </summary>
        private void drawBeatBars(Device device, long elapsedSongMillis)
        {
            foreach (long beatMillis in m_song.beatsAtMilliseconds.Keys)
            {
                if (beatMillis > elapsedSongMillis - 400 && beatMillis < elapsedSongMillis + AbstractInstrumentDisplay.millisecondsToShow)
                {
                    drawBeatBar(device, m_song.beatsAtMilliseconds[beatMillis], this.getZforMillis(beatMillis - elapsedSongMillis));
                }
            }
        }

        

        /// <summary>
        /// Any instrument that is not a FrettedInstrument ends in an exception rather than a
        /// display.
        /// </summary>
        public static AbstractInstrumentDisplay getInstance(AbstractInstrument inst, Device dev, NoteTextures tex, int instrumentIndex, int shownInstruments, Song song)
        {
            if (inst is FrettedInstrument)
            {
                return new Fretboard((FrettedInstrument)inst, dev, tex, instrumentIndex, shownInstruments, song);
            }
            else if (inst is Drums)
            {
                throw (new Exception("drums not yet implemented"));
            }

            throw (new Exception("unknown instrument type passed to AbstractInstrumentDisplay.getInstance()"));
        }

        /// <summary>
        /// Multiplies by π/180 in double precision, then narrows to float; 90 gives about 1.5708.
        /// </summary>
        public static float ConvertDegreesToRadians(float degrees)
        {
            double radians = (Math.PI / 180) * degrees;
            return (float)radians;
        }

        protected void drawMesh(Device device, Mesh mesh, Matrix world)
        {
            // Uses a white tint and no override texture.
            drawMesh(device, mesh, world, System.Drawing.Color.White, null);
        }

        protected void drawMesh(Device device, Mesh mesh, Matrix world, Color4 color)
        {
            drawMesh(device, mesh, world, color, null);
        }

        /// <summary>
        /// Looks up the arrays loadModel stored for this mesh and draws each material subset in
        /// turn. Per subset, an override texture wins. Otherwise a subset without a texture is
        /// drawn untextured with its ambient set to diffuseColor, and any other subset uses its own
        /// texture.
        /// </summary>
        protected void drawMesh(Device device, Mesh mesh, Matrix world, Color4 diffuseColor, Texture overrideTexture)
        {
            Texture[] meshTextures;
            meshTextureMap.TryGetValue(mesh, out meshTextures);
            Material[] meshMaterial;
            meshMaterialMap.TryGetValue(mesh, out meshMaterial);

            // The world matrix is applied first and the lane offset second, so the mesh is placed
            // locally before being shifted to its lane.
            Matrix mat = world * m_fretboardXOffset;
            device.SetTransform(TransformState.World, mat);

            for (int b = 0; b < meshMaterial.Length; b++)
            {
                if (overrideTexture != null)
                {
                    device.SetTexture(0, overrideTexture);
                }
                else if (meshTextures[b] == null)
                {
                    device.SetTexture(0, null);
                    // This write goes into the stored material array. The colour therefore stays
                    // on this subset for later draws that take the override-texture path.
                    meshMaterial[b].Ambient = diffuseColor;
                }
                else
                {
                    device.SetTexture(0, meshTextures[b]);
                }
                device.Material = meshMaterial[b];
                mesh.DrawSubset(b);
            }
        }

        /// <summary>
        /// Loads a model from an embedded resource with the Tabotron.gui prefix. Textures named by
        /// its materials are loaded from the Tabotron.gui.Models prefix. Both per-subset arrays are
        /// then registered under the new mesh for drawMesh.
        /// </summary>
        protected Mesh loadModel(string xFileName, Device device)
        {
            ExtendedMaterial[] meshMaterials = null;
            Stream file = Assembly.GetExecutingAssembly().GetManifestResourceStream("Tabotron.gui." + xFileName);
            Mesh mesh = Mesh.FromStream(device, file, MeshFlags.SystemMemory);
            file.Close();
            meshMaterials = mesh.GetMaterials();

            Texture[] meshTextures = new Texture[meshMaterials.Length];
            Material[] meshMaterialsArray = new Material[meshMaterials.Length];
            for (int i = 0; i < meshMaterials.Length; i++)
            {
                meshMaterialsArray[i] = meshMaterials[i].MaterialD3D;
                // Ambient is copied from diffuse, so ambient light tints each subset in its own
                // colour.
                meshMaterialsArray[i].Ambient = meshMaterialsArray[i].Diffuse;

                // A material with no texture name leaves a null slot, which drawMesh treats as the
                // untextured, colour-tinted case.
                if (meshMaterials[i].TextureFileName != null && meshMaterials[i].TextureFileName.Length > 0)
                {
                    Stream imageFile = Assembly.GetExecutingAssembly().GetManifestResourceStream("Tabotron.gui.Models." + meshMaterials[i].TextureFileName);
                    meshTextures[i] = Texture.FromStream(device, imageFile);
                    imageFile.Close();
                }
            }
            meshTextureMap.Add(mesh, meshTextures);
            meshMaterialMap.Add(mesh, meshMaterialsArray);

            return mesh;
        }

        /// <summary>
        /// Disposes the textures collected by loadModel and skips null slots. The meshes and the
        /// shared NoteTextures are not released here.
        /// </summary>
        public virtual void Dispose()
        {
            foreach (Texture[] meshTextArray in meshTextureMap.Values)
            {
                foreach (Texture meshText in meshTextArray)
                {
                    if (meshText != null)
                    {
                        meshText.Dispose();
                    }
                }
            }
        }
    }
}
