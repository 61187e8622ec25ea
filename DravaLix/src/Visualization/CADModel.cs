/*
 * Loads triangle meshes from OBJ or STL files into patches and draws them with legacy OpenGL,
 * either immediately or through cached display lists. ReadFile appends the reader's patches,
 * counts their triangles and resets the list cache. Draw decides whether the cache must be
 * rebuilt, using the visualisation mode, the collision flag and the cache state. BuildLists
 * compiles one list per patch by running DrawMesh in compile mode. DrawMesh does a filled pass and
 * an outline pass. Resize and FlipMesh change geometry or winding, so they mark the cache stale.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;

using System.Windows.Media;
using System.Reflection;

namespace Visualization
{
    public class CADModel
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(
    MethodBase.GetCurrentMethod().DeclaringType);
        public int nrOfTriangles;
        public double[,] bbox = new double[3, 2];
        public List<POLYGON> polys;
        public List<PATCH> patches;
        public List<List<Line>> intersections;
        /// <summary>
        /// Passed to the STL reader only; the OBJ reader never receives it.
        /// </summary>
        private bool flagProcessData = true;
        private bool flagUseDisplayLists = true;
        /// <summary>
        /// Cache state: 0 means the lists must be rebuilt, 1 means a build is in progress, and 2
        /// means the lists in dlists are ready to call.
        /// </summary>
        private int flagDisplayListsInited;
        private int nrOfDisplayLists;
        /// <summary>
        /// First id of a contiguous block of nrOfDisplayLists lists from GL.GenLists; patch i uses
        /// id dlists + i, and 0 means no block is allocated.
        /// </summary>
        private int dlists;
        /// <summary>
        /// The mode baked into the compiled lists; Draw rebuilds when the requested mode differs
        /// from it.
        /// </summary>
        private VizMode lastVizMode;
        public bool flagCollisionOccured = false;
        public bool flagFlipMesh = false;
        /// <summary>
        /// Material colour most recently sent by DrawMesh; it persists across calls so per-face
        /// material switches can be skipped when the colour barely changes.
        /// </summary>
        private DataTypes.Vector3 lastColor = new DataTypes.Vector3();

        public CADModel()
        {
            polys = new List<POLYGON>();
            patches = new List<PATCH>();
            nrOfTriangles = 0;
            intersections = new List<List<Line>>();
        }

        ~CADModel()
        {
        }

        /// <summary>
        /// Needs a current GL context. The color argument is not used, because each patch list is
        /// compiled with the patch's own colour.
        /// </summary>
        protected void BuildLists(float[] color, float[] colorOutlines, VizMode vMode)
        {
            // With no triangles the state stays at 0, so Draw never calls lists and tries to
            // rebuild on every frame.
            if (nrOfTriangles == 0)
            {
                return;
            }
            flagDisplayListsInited = 1;
            // Frees the previous block with its old count before nrOfDisplayLists is overwritten,
            // so a changed patch count cannot leak or miscount lists.
            if (dlists != 0)
            {
                GL.DeleteLists(dlists, nrOfDisplayLists);
            }
            nrOfDisplayLists = patches.Count;
            dlists = 0;
            dlists = GL.GenLists(patches.Count);
            
            int i = 0;
            for (i = 0; i < patches.Count; i++)
            {
                // Compile only: GL calls inside DrawMesh are recorded and not executed, including
                // the material switches driven by lastColor.
                GL.NewList(dlists + i, ListMode.Compile);
                float[] mcolor = new float[3];
                mcolor[0] = patches[i].color.x;
                mcolor[1] = patches[i].color.y;
                mcolor[2] = patches[i].color.z;
                DrawMesh(i, mcolor, colorOutlines, vMode);
                GL.EndList();
            }
            lastVizMode = vMode;
            // Marked ready only after every patch has compiled, which lets Draw call the lists.
            flagDisplayListsInited = 2;
        }

        public int ReadFile(string filename, ref double[] bbox)
        {
            return ReadFile(filename, 0, ref bbox);
        }

        /// <summary>
        /// Appends to patches without clearing them, and sets nrOfTriangles to the triangle count
        /// of the patches added by this call. Returns 0 on every path.
        /// </summary>
        public int ReadFile(string filename, int partNr, ref double[] bbox)
        {
            // Draw honours the global display-list setting only from this point; before any load,
            // the field's default of true applies.
            flagUseDisplayLists = DataTypes.Blackboard.Instance.flagGraphicsUseDisplayLists;
            nrOfTriangles = 0;
            flagDisplayListsInited = 0;
            // The extension is the text after the last dot and is compared case-sensitively, so
            // "a.Obj" or a name with no dot falls into the error branch.
            string[] ar = filename.Split(new char[] { '.' });
            string extension = ar[ar.Length - 1];
            if (extension == "obj" || extension == "OBJ")
            {
                CADReader cr = new CADReaderOBJ();
                cr.ReadFile(filename, partNr, ref bbox);
                int n = cr.patches.Count;

                for (int i = 0; i < n; i++)
                {
                    patches.Add(cr.patches[i]);
                    // Indexing patches[i] gives the newly added patch only when patches was empty
                    // before the call.
                    nrOfTriangles += patches[i].polys.Count;
                }
            }
            else if (extension == "stl" || extension == "STL")
            {
                CADReader cr = new CADReaderSTL();
                cr.flagProcessData = flagProcessData;
                cr.ReadFile(filename, partNr, ref bbox);
                int n = cr.patches.Count;
                for (int i = 0; i < n; i++)
                {
                    patches.Add(cr.patches[i]);
                    nrOfTriangles += patches[i].polys.Count;
                }
                // STL intersections replace the existing list rather than extend it; OBJ loads
                // leave it untouched.
                intersections = cr.intersections;
            }
            else
            {
                log.ErrorFormat("Cannot load CAD file {0}: wrong format (supported are .obj, .stl, .igs)", filename);
                return 0;
            }
            return 0;
        }


        /// <summary>
        /// Uses a throwaway 6-element bounding box and part 0, and discards the inner result.
        /// </summary>
        public int ReadFile(string filename)
        {
            double[] bbox = new double[6];
            ReadFile(filename, ref bbox);
            return 0;
        }

        /// <summary>
        /// Scales every vertex position about the origin by percent/100, so 50 turns (2,4,6) into
        /// (1,2,3). Normals are left as they are, and only positions are scaled.
        /// </summary>
        public void Resize(double percent)
        {
            DataTypes.Vector3 v = new DataTypes.Vector3();
            int nr;
            for (int i = 0; i < patches.Count; i++)
            {
                nr = patches[i].polys.Count;
                for (int j = 0; j < nr; j++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        v = new DataTypes.Vector3(patches[i].polys[j].Verts[k].Pos);
                        v = percent / 100 * v;
                        patches[i].polys[j].Verts[k].Pos = v;

                    }
                }
            }
            // The compiled lists still hold the old coordinates, so they must be rebuilt on the
            // next Draw.
            flagDisplayListsInited = 0;
        }

        public void Draw(float[] color, float[] colorOutlines, VizMode vMode)
        {
            // A collision overrides the caller's mode, so a colliding model is always drawn with
            // the Selected accent blend.
            if (flagCollisionOccured)
            {
                vMode = VizMode.Selected;
            }
            if (flagUseDisplayLists)
            {
                // The mode is compiled into the lists, so switching modes, for example Smooth to
                // Selected, forces a full rebuild.
                if (vMode != lastVizMode)
                {
                    flagDisplayListsInited = 0;
                }
                if (flagDisplayListsInited == 0)
                {
                    BuildLists(color, colorOutlines, vMode);
                }
                // Checked separately because BuildLists can return early and leave the state at 0,
                // in which case nothing is drawn.
                if (flagDisplayListsInited == 2)
                {
                    for (int i = 0; i < patches.Count; i++)
                    {
                        GL.CallList(dlists + i);
                    }
                }
            }
            else
            {
                // Immediate path: the geometry is streamed every frame, so Resize or FlipMesh show
                // up at once.
                int i = 0;
                for (i = 0; i < patches.Count; i++)
                {
                    float[] mcolor = new float[3];
                    mcolor[0] = patches[i].color.x;
                    mcolor[1] = patches[i].color.y;
                    mcolor[2] = patches[i].color.z;
                    DrawMesh(i, mcolor, colorOutlines, vMode);

                }
            }
        }

        /// <summary>
        /// Changes only the vertex order that DrawMesh emits, so the cached lists are invalidated.
        /// </summary>
        public void FlipMesh(bool fm)
        {
            flagFlipMesh = fm;
            flagDisplayListsInited = 0;
        }

        /// <summary>
        /// Ambient, specular and diffuse all get the same RGB with alpha 1, and emission is black.
        /// This state persists until the next call.
        /// </summary>
        private void SetColor(float[] color)
        {
            float[] col = new float[] { color[0], color[1], color[2], 1.0f };
            float[] spec = new float[] { color[0], color[1], color[2], 1.0f };
            float[] diff = new float[] { color[0], color[1], color[2], 1.0f };
            float[] emis = new float[] { 0.0f, 0.0f, 0.0f, 1.0f };
            GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Ambient, col);
            GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Specular, spec);
            GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Diffuse, diff);
            GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Emission, emis);
        }
        /// <summary>
        /// Draws one patch. The filled pass is skipped in WireFrame mode. Solid disables lighting
        /// and uses GL.Color3. Selected, Smooth and Highlighted enable lighting and use materials.
        /// The outline pass runs whenever colorOutlines[0] is at most 1.
        /// </summary>
        public void DrawMesh(int patchNr, float[] color, float[] colorOutlines, VizMode vMode)
        {
            int pn = 0;
            double val1x, val1y, val1z, val2x, val2y, val2z, val3x, val3y, val3z;
            double scale = 1;

            GL.Enable(EnableCap.CullFace);
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);
            GL.Enable(EnableCap.LineSmooth);
            // Lequal lets the later outline pass and coplanar redraws pass the depth test where
            // the fill already wrote the same depth.
            GL.DepthFunc(DepthFunction.Lequal);
            float n1x;
            float n1y;
            float n1z;
            float n2x;
            float n2y;
            float n2z;
            float n3x;
            float n3y;
            float n3z;
            if (vMode != VizMode.WireFrame)
            {
                switch (vMode)
                {
                    case VizMode.Solid:
                        GL.Disable(EnableCap.Lighting);
                        GL.Color3(color[0], color[1], color[2]);
                        break;
                    case VizMode.Selected:
                    case VizMode.Smooth:
                    case VizMode.Highlighted:
                        GL.Enable(EnableCap.Lighting);
                        DataTypes.Vector3 col = new DataTypes.Vector3(color[0], color[1], color[2]);
                        // Selected blends half and half with the accent colour: a red of 0.2 with
                        // an accent red of 255 gives 0.1 + 0.5 = 0.6.
                        if (vMode == VizMode.Selected)
                        {
#pragma warning disable CS0618
                            Color accentColor = (Color)System.Windows.Application.Current.FindResource("Branding_AccentColor");
#pragma warning restore CS0618
                            col[0] = 0.5F * col[0] + 0.5F * accentColor.R / 255;
                            col[1] = 0.5F * col[1] + 0.5F * accentColor.G / 255;
                            col[2] = 0.5F * col[2] + 0.5F * accentColor.B / 255;
                        }
                        else if (vMode == VizMode.Highlighted)
                        {
#pragma warning disable CS0618
                            Color accentColor = (Color)System.Windows.Application.Current.FindResource("Branding_AccentColor");
#pragma warning restore CS0618
                            // Highlighted uses a quarter of the accent: 0.75 * 0.2 + 0.25 * 1 =
                            // 0.4 for the same red.
                            col[0] = 0.75F * col[0] + 0.25F * accentColor.R / 255;
                            col[1] = 0.75F * col[1] + 0.25F * accentColor.G / 255;
                            col[2] = 0.75F * col[2] + 0.25F * accentColor.B / 255;
                        }

                        SetColor(col.ToFloatArray());
                        lastColor.x = col[0];
                        lastColor.y = col[1];
                        lastColor.z = col[2];


                        // Offsets the filled triangles in depth so the outline pass's lines stay
                        // visible on top of coplanar faces; it is disabled after the fill.
                        GL.Enable(EnableCap.PolygonOffsetFill);
                        GL.PolygonOffset(1.0f, -20.0f);
                        break;
                }

                // Both faces are filled and culling is off, so open or inconsistently wound meshes
                // still render without holes.
                GL.Disable(EnableCap.CullFace);
                GL.PolygonMode(MaterialFace.Front, PolygonMode.Fill);
                GL.PolygonMode(MaterialFace.Back, PolygonMode.Fill);
                GL.Begin(PrimitiveType.Triangles);
                pn = patches[patchNr].polys.Count;
                for (int i = 0; i < pn; i++)
                {
                    DataTypes.Vector3 col2 = new DataTypes.Vector3(patches[patchNr].polys[i].Verts[0].Col);
                    // Per-face colour is taken from the first vertex only; a negative x means no
                    // colour, and the patch keeps the material set above.
                    if (col2.x >= 0)
                    {
                        if (vMode == VizMode.Selected)
                        {
#pragma warning disable CS0618
                            Color accentColor = (Color)System.Windows.Application.Current.FindResource("Branding_AccentColor");
#pragma warning restore CS0618
                            col2[0] = 0.5F * col2[0] + 0.5F * accentColor.R / 255;
                            col2[1] = 0.5F * col2[1] + 0.5F * accentColor.G / 255;
                            col2[2] = 0.5F * col2[2] + 0.5F * accentColor.B / 255;
                        }
                        else if (vMode == VizMode.Highlighted)
                        {
#pragma warning disable CS0618
                            Color accentColor = (Color)System.Windows.Application.Current.FindResource("Branding_AccentColor");
#pragma warning restore CS0618
                            col2[0] = 0.75F * col2[0] + 0.25F * accentColor.R / 255;
                            col2[1] = 0.75F * col2[1] + 0.25F * accentColor.G / 255;
                            col2[2] = 0.75F * col2[2] + 0.25F * accentColor.B / 255;
                        }
                        // do not create new material every time since this is computational inefficient
                        double dist = DataTypes.Vector3.Magnitude(lastColor - col2);
                        // Materials are switched only when the Euclidean colour distance exceeds
                        // 0.05. Going from (0.2,0.2,0.2) to (0.23,0.2,0.2) gives 0.03 and keeps
                        // the current material.
                        if (col2.x != -1 && dist > 0.05)
                        {
                            lastColor = new DataTypes.Vector3(col2);
                            // The batch is closed, the material is changed and a new Triangles
                            // batch is opened before the next face.
                            GL.End();
                            SetColor(col2.ToFloatArray());
                            GL.Begin(PrimitiveType.Triangles);
                        }
                    }
                    //draw faces
                    n1x = -patches[patchNr].polys[i].Verts[0].Nor.x;
                    n1y = -patches[patchNr].polys[i].Verts[0].Nor.y;
                    n1z = patches[patchNr].polys[i].Verts[0].Nor.z;
                    val1x = scale * patches[patchNr].polys[i].Verts[0].Pos.x;
                    val1y = scale * patches[patchNr].polys[i].Verts[0].Pos.y;
                    val1z = scale * patches[patchNr].polys[i].Verts[0].Pos.z;
                    n2x = -patches[patchNr].polys[i].Verts[1].Nor.x;
                    n2y = -patches[patchNr].polys[i].Verts[1].Nor.y;
                    n2z = patches[patchNr].polys[i].Verts[1].Nor.z;
                    val2x = scale * patches[patchNr].polys[i].Verts[1].Pos.x;
                    val2y = scale * patches[patchNr].polys[i].Verts[1].Pos.y;
                    val2z = scale * patches[patchNr].polys[i].Verts[1].Pos.z;
                    n3x = -patches[patchNr].polys[i].Verts[2].Nor.x;
                    n3y = -patches[patchNr].polys[i].Verts[2].Nor.y;
                    n3z = patches[patchNr].polys[i].Verts[2].Nor.z;
                    val3x = scale * patches[patchNr].polys[i].Verts[2].Pos.x;
                    val3y = scale * patches[patchNr].polys[i].Verts[2].Pos.y;
                    val3z = scale * patches[patchNr].polys[i].Verts[2].Pos.z;
                    if (!flagFlipMesh)
                    {
                        // Positions map (x,y,z) to (x,z,-y), turning the file's z-up frame into
                        // GL's y-up frame: (1,2,3) becomes (1,3,-2). Emitting vertices 1,3,2
                        // reverses the file winding.
                        GL.Normal3(n1x, n1z, -n1y);
                        GL.Vertex3(val1x, val1z, -val1y);
                        GL.Normal3(n3x, n3z, -n3y);
                        GL.Vertex3(val3x, val3z, -val3y);
                        GL.Normal3(n2x, n2z, -n2y);
                        GL.Vertex3(val2x, val2z, -val2y);
                    }
                    else
                    {
                        // Order 2,3,1 is a cyclic shift of 1,2,3, so flipping restores the file's
                        // own winding and thereby swaps which side GL treats as front.
                        GL.Normal3(n2x, n2z, -n2y);
                        GL.Vertex3(val2x, val2z, -val2y);
                        GL.Normal3(n3x, n3z, -n3y);
                        GL.Vertex3(val3x, val3z, -val3y);
                        GL.Normal3(n1x, n1z, -n1y);
                        GL.Vertex3(val1x, val1z, -val1y);


                    }
                }
                GL.End();
                GL.Disable(EnableCap.PolygonOffsetFill);
            }
            bool flagOutlines = true;
            // A red component above 1 acts as a switch that turns outlines off; in WireFrame mode
            // this means the patch draws nothing.
            if (colorOutlines[0] > 1)
            {
                flagOutlines = false;
            }
            if (flagOutlines == true)
            {
                GL.Enable(EnableCap.CullFace);

                GL.Disable(EnableCap.Lighting);
                GL.Color3(colorOutlines[0], colorOutlines[1], colorOutlines[2]);
                GL.PolygonMode(MaterialFace.Front, PolygonMode.Line);
                GL.PolygonMode(MaterialFace.Back, PolygonMode.Line);
                GL.Enable(EnableCap.LineSmooth);
                GL.LineWidth(2.0f);
                GL.CullFace(CullFaceMode.Front);
                GL.DepthFunc(DepthFunction.Less);
                GL.Begin(PrimitiveType.Triangles);
                pn = patches[patchNr].polys.Count;
                for (int i = 0; i < pn; i++)
                {
                    // Uses the same axis swap and vertex order as the fill pass, so the outlines
                    // line up exactly with the filled faces and obey the same culling.
                    val1x = scale * patches[patchNr].polys[i].Verts[0].Pos.x;
                    val1y = scale * patches[patchNr].polys[i].Verts[0].Pos.y;
                    val1z = scale * patches[patchNr].polys[i].Verts[0].Pos.z;
                    val2x = scale * patches[patchNr].polys[i].Verts[1].Pos.x;
                    val2y = scale * patches[patchNr].polys[i].Verts[1].Pos.y;
                    val2z = scale * patches[patchNr].polys[i].Verts[1].Pos.z;
                    val3x = scale * patches[patchNr].polys[i].Verts[2].Pos.x;
                    val3y = scale * patches[patchNr].polys[i].Verts[2].Pos.y;
                    val3z = scale * patches[patchNr].polys[i].Verts[2].Pos.z;
                    if (!flagFlipMesh)
                    {
                        GL.Vertex3(val1x, val1z, -val1y);
                        GL.Vertex3(val3x, val3z, -val3y);
                        GL.Vertex3(val2x, val2z, -val2y);
                    }
                    else
                    {
                        GL.Vertex3(val2x, val2z, -val2y);
                        GL.Vertex3(val3x, val3z, -val3y);
                        GL.Vertex3(val1x, val1z, -val1y);
                    }
                }
                GL.End();
            }
        }

        /// <summary>
        /// Multiplies n as a row vector by the upper-left 3x3 of modelMatrix, ignoring translation.
        /// The copy t is needed because n is overwritten component by component while later
        /// components still read the original values.
        /// </summary>
        private void RotateNormal(ref DataTypes.Vector3 n, DataTypes.Matrix44 modelMatrix)
        {
            DataTypes.Vector3 t = new DataTypes.Vector3(n);
            n.x = modelMatrix[0, 0] * t.x + modelMatrix[1, 0] * t.y + modelMatrix[2, 0] * t.z;
            n.y = modelMatrix[0, 1] * t.x + modelMatrix[1, 1] * t.y + modelMatrix[2, 1] * t.z;
            n.z = modelMatrix[0, 2] * t.x + modelMatrix[1, 2] * t.y + modelMatrix[2, 2] * t.z;
        }


    }
}
