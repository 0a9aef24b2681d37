/*
 * Draws one fretted instrument as a 3D lane. The constructor loads the note, now-bar and fretboard
 * meshes, picking the bass fretboard and a wider string spacing when the instrument has 4 strings
 * and the curved guitar one otherwise. The base class calls the draw overrides for the background,
 * the now bar, each note and each beat bar. Each note is placed at its string's x offset and at
 * the z distance the caller passes in, and its texture is chosen by fret number.
 * noteScaleAndRotate is set only in setHorizontalView, so that call must come before any notes are
 * drawn.
 */
using System;
using System.Drawing;
using SlimDX.Direct3D9;
using SlimDX;
using Tabotron.Composition;
using SampleFramework;

namespace Tabotron.gui
{
    class Fretboard:AbstractInstrumentDisplay
    {
        Mesh fretBoardModel;
        Mesh noteModel;
        Mesh nowBarModel;

        Matrix nowBarScale;

        /// <summary>
        /// The fretboard mesh is scaled, turned 180 degrees about Y, and moved down and back by a
        /// fixed amount.
        /// </summary>
        Matrix backgroundWorld = Matrix.Scaling(19, 10, 28) * Matrix.RotationY(AbstractInstrumentDisplay.ConvertDegreesToRadians(180)) * Matrix.Translation(0,-20,-100);
        /// <summary>
        /// the distance between the centers of 2 strings
        /// </summary>
        float stringSpacing;
        /// <summary>
        /// The x offset to put the centerline on the string 1
        /// </summary>
        float string1Offset;
        Matrix noteScaleAndRotate;

        public Fretboard(FrettedInstrument inst, Device device, NoteTextures ft, int instrumentIndex, int shownInstruments, Song song)
            : base(inst, ft, instrumentIndex, shownInstruments, song)
        {
            noteModel = loadModel("Models.note.x", device);
            nowBarModel = loadModel("Models.Now Bar.x",device);
            if (inst.Strings == 4)
            {
                // bass
                fretBoardModel = loadModel("Models.bass fretboard.x", device);
                stringSpacing = 13f;
                nowBarScale = Matrix.Scaling(7.5f, 1, 2.0f);
            }
            else
            {
                // guitar
                fretBoardModel = loadModel("Models.guitar fretboard curved.x", device);
                stringSpacing = 9.5f;
                nowBarScale = Matrix.Scaling(7.7f, 1, 2.0f);
            }
            // This centres the strings on x = 0. For 6 strings at 9.5 it gives -(5/2)*9.5 =
            // -23.75, and for 4 bass strings at 13 it gives -19.5.
            string1Offset = -((inst.Strings - 1) / 2f) * stringSpacing;
            // The now bar is lowered to y = -12, the same height the beat bars use.
            nowBarScale *= Matrix.Translation(0, -12, 0);
        }

        private float getStringXOffset(int stringNum)
        {
            // For string 1 on a guitar this is -(-23.75) = 23.75, and for string 6 it is -(-23.75
            // + 47.5) = -23.75. String 1 therefore sits on the positive x side.
            return -(string1Offset + (stringNum-1)*stringSpacing);
        }


        protected override void drawBackground(Device device)
        {
            drawMesh(device, fretBoardModel, backgroundWorld);
        }

        protected override void drawNowBar(Device device)
        {
            drawMesh( device, nowBarModel, nowBarScale, Color.Beige);
        }

        public override void setHorizontalView(bool horizontalView)
        {
            base.setHorizontalView(horizontalView);
            // The matrix is rebuilt from scratch each time, so toggling the view never stacks
            // rotations.
            noteScaleAndRotate = Matrix.Scaling(4f, 4f, 4f);
            if (!horizontal)
            {
                noteScaleAndRotate *= Matrix.RotationX(ConvertDegreesToRadians(60));
                noteScaleAndRotate *= Matrix.RotationY(ConvertDegreesToRadians(180));
            }
            else
            {
                noteScaleAndRotate *= Matrix.RotationX(ConvertDegreesToRadians(90));
                noteScaleAndRotate *= Matrix.RotationY(ConvertDegreesToRadians(90));
            }
        }

        SlimDX.Color4 nowBarNormalColor = new SlimDX.Color4(0, 0, 0);
        SlimDX.Color4 nowBarFlashColor = new SlimDX.Color4 (1, 1, 1);

        SlimDX.Color4 normalColor = new SlimDX.Color4(1, 1, 1);
        SlimDX.Color4 bendColor = new SlimDX.Color4(0.7f, 1, 0.7f);
        SlimDX.Color4 currentNoteColor = new SlimDX.Color4(0.4f, 0.4f, 1);

        protected override void drawNote(Device device, AbstractNote noteIn, float zoffset)
        {
            FrettedNote note = (FrettedNote)noteIn;
            float xOffset = getStringXOffset(note.String);
            // A muted note is looked up as fret -1, so the texture source gives it its own image.
            int theFret = note.isMuted() ? -1 : note.Fret;
            SlimDX.Direct3D9.Texture noteTexture;
            // Scaling and rotation come first, then the translation, so the note turns about its
            // own centre before it moves to its string and depth.
            Matrix noteWorld = noteScaleAndRotate * Matrix.Translation(xOffset, -12.5f, zoffset);
            SlimDX.Color4 noteColor;
            if (note.isBend())
            {
                noteTexture = fretTextures.getBendFretTexture(theFret);
                noteColor = bendColor;
            }
            else
            {
                noteTexture = fretTextures.getFretTexture(theFret);
                noteColor = normalColor;
            }
            // Notes within one unit of z = 0 count as being at the now bar. Their state is
            // recorded in the inherited noteNow flag.
            if (zoffset<1 && zoffset>-1)
            {
                // note is at the now bar. It's being hit
                noteNow = true;
            }
            drawMesh(device, noteModel, noteWorld, noteColor, noteTexture);


        }

        SlimDX.Matrix beatBarScaling = SlimDX.Matrix.Scaling(7.5f, 1, 1);
        SlimDX.Color4 beatBarFirstColor = new SlimDX.Color4(1f, 0f, 0f);
        SlimDX.Color4 beatBarOthersColor = new SlimDX.Color4(0.5f, 0f, 0f);
        /// <summary>
        /// The beat bar reuses the now-bar mesh with its own scale. Beat 1 is drawn bright red and
        /// every other beat a darker red.
        /// </summary>
        protected override void drawBeatBar(Device device,  int beat, float zoffset)
        {
            SlimDX.Color4 color;
            if (beat == 1)
            {
                color = beatBarFirstColor;
            }
            else
            {
                color = beatBarOthersColor;
            }
            drawMesh(device, nowBarModel, beatBarScaling * Matrix.Translation(0.0f, -12, zoffset), color);
        }

        public override void Dispose()
        {
            base.Dispose();
            // The base is disposed before the three meshes this class loaded.
            fretBoardModel.Dispose();
            noteModel.Dispose();
            nowBarModel.Dispose();
        }
    }
}
