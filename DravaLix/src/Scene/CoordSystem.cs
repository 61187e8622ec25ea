/*
 * Provides an interactive coordinate-frame gizmo. It draws three axis handles, either as loaded
 * OBJ arrow or ring models or as plain OpenGL cubes, and lets a pick ray select one axis so that
 * mouse motion becomes a scalar drag amount. SetPosition stores the frame pose for drawing and
 * pushes it into three oriented boxes and six collision meshes. TestForSelection tests a ray
 * segment against those, records the hit axis and builds a line along it in lcs, which Move then
 * measures later rays against. flagRotation switches both drawing and picking between translation
 * and rotation handles, so the expected call order is SetPosition, then TestForSelection, then
 * Move.
 */
using System;
using OpenTK.Graphics.OpenGL;
using OpenTK;

namespace Scene
{
    /// <summary>
    /// Holds one gizmo's pose, its render models, its pick volumes and the axis most recently
    /// picked.
    /// </summary>
    public class CoordSystem
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Translation and orientation from the last SetPosition, kept for DrawCoordinateSystem;
        /// o.x, o.y and o.z are used as A, B and C angles.
        /// </summary>
        private DataTypes.Vector3 xyz = new DataTypes.Vector3();
        private DataTypes.Vector3 abc = new DataTypes.Vector3();

        /// <summary>
        /// When true, drawing and picking both use the cubeX/Y/Z boxes instead of the CAD meshes.
        /// </summary>
        private bool flagSimple = false;
        public bool flagRotation = false;

        /// <summary>
        /// Pose matrix shared by the boxes and collision meshes; SetPosition rebuilds it each call.
        /// </summary>
        private DataTypes.RobotState position;

        public double size = 100;

        /// <summary>
        /// Result of the last TestForSelection: 0 for no hit, otherwise 1, 2 or 3.
        /// </summary>
        private int currentAxis;
        /// <summary>
        /// Line along the picked axis that Move projects rays onto; it is only assigned by a
        /// successful TestForSelection.
        /// </summary>
        private DataTypes.Line lcs;

        /// <summary>
        /// Index 0, 1 and 2 hold the X, Y and Z handles, for rendering and picking alike.
        /// </summary>
        private Visualization.CADModel[] cadTranslation = new Visualization.CADModel[3];
        private Visualization.CADModel[] cadRotation = new Visualization.CADModel[3];

        /// <summary>
        /// Oriented boxes around each axis; their centres and axes also define lcs in every picking
        /// mode.
        /// </summary>
        public CollisionDetection.CollisionPrimitiveOBB cubeX;
        public CollisionDetection.CollisionPrimitiveOBB cubeY;
        public CollisionDetection.CollisionPrimitiveOBB cubeZ;

        private CollisionDetection.CollisionPrimitiveMesh[] cadCollisionTranslation = new CollisionDetection.CollisionPrimitiveMesh[3];
        private CollisionDetection.CollisionPrimitiveMesh[] cadCollisionRotation = new CollisionDetection.CollisionPrimitiveMesh[3];

        /// <summary>
        /// Stamped with the time whenever X, Y or Z respectively is picked.
        /// </summary>
        private DateTime hitTime;
        private DateTime hitTime2;
        private DateTime hitTime3;

        /// <summary>
        /// Handle length in scene units; it sets the box extents and offsets and the drawn size.
        /// </summary>
        private float length = 300;

        /// <summary>
        /// Leaves position unset and the boxes at default extents, and scales the CAD models to 100
        /// percent.
        /// </summary>
        public CoordSystem()
        {
            cubeX = new CollisionDetection.CollisionPrimitiveOBB();
            cubeY = new CollisionDetection.CollisionPrimitiveOBB();
            cubeZ = new CollisionDetection.CollisionPrimitiveOBB();
            hitTime = DateTime.Now;
            hitTime2 = DateTime.Now;
            hitTime3 = DateTime.Now;

            LoadCAD(100);
        }

        /// <summary>
        /// Each box extends 0.52·length along its own axis and 0.06·length across it; for length
        /// 300 cubeX gets e = (156, 18, 18).
        /// </summary>
        public CoordSystem(float length)
        {
            this.length = length;

            cubeX = new CollisionDetection.CollisionPrimitiveOBB();
            cubeY = new CollisionDetection.CollisionPrimitiveOBB();
            cubeZ = new CollisionDetection.CollisionPrimitiveOBB();

            cubeX.e.x = 0.52f * length;
            cubeX.e.y = 0.06f * length;
            cubeX.e.z = 0.06f * length;

            cubeY.e.x = 0.06f * length;
            cubeY.e.y = 0.52f * length;
            cubeY.e.z = 0.06f * length;

            cubeZ.e.x = 0.06f * length;
            cubeZ.e.y = 0.06f * length;
            cubeZ.e.z = 0.52f * length;

            position = new DataTypes.RobotState(0, 0, 0);
            hitTime = DateTime.Now;

            // length is passed on as a resize percentage, so 300 renders the models at 300
            // percent.
            LoadCAD(length);
        }

        /// <summary>
        /// Loads every handle OBJ twice, once as a flipped render model and once as an unflipped
        /// collision mesh, then rescales both. It must run before Resize, which dereferences all
        /// six array slots.
        /// </summary>
        public void LoadCAD(double length)
        {
            string modelPath = "";
            
            // This path is relative to the process working directory, not to the executable.
            modelPath = "..\\..\\Data\\Cell\\";
            
            cadTranslation[0] = new Visualization.CADModel();
            cadTranslation[0].ReadFile(modelPath + "CSTranslationX.obj");
            cadTranslation[0].FlipMesh(true);

            cadTranslation[1] = new Visualization.CADModel();
            cadTranslation[1].ReadFile(modelPath + "CSTranslationY.obj");
            cadTranslation[1].FlipMesh(true);

            cadTranslation[2] = new Visualization.CADModel();
            cadTranslation[2].ReadFile(modelPath + "CSTranslationZ.obj");
            cadTranslation[2].FlipMesh(true);

            cadCollisionTranslation[0] = new CollisionDetection.CollisionPrimitiveMesh(); 
            cadCollisionTranslation[0].LoadFromFile(modelPath + "CSTranslationX.obj");

            cadCollisionTranslation[1] = new CollisionDetection.CollisionPrimitiveMesh();
            cadCollisionTranslation[1].LoadFromFile(modelPath + "CSTranslationY.obj");
            
            cadCollisionTranslation[2] = new CollisionDetection.CollisionPrimitiveMesh(); 
            cadCollisionTranslation[2].LoadFromFile(modelPath + "CSTranslationZ.obj");

            cadRotation[0] = new Visualization.CADModel();
            cadRotation[0].ReadFile(modelPath + "CSRotationRX.obj");
            cadRotation[0].FlipMesh(true);
            
            cadRotation[1] = new Visualization.CADModel();
            cadRotation[1].ReadFile(modelPath + "CSRotationRY.obj");
            cadRotation[1].FlipMesh(true);

            cadRotation[2] = new Visualization.CADModel();
            cadRotation[2].ReadFile(modelPath + "CSRotationRZ.obj");
            cadRotation[2].FlipMesh(true);

            cadCollisionRotation[0] = new CollisionDetection.CollisionPrimitiveMesh(); 
            cadCollisionRotation[0].LoadFromFile(modelPath + "CSRotationRX.obj");
            cadCollisionRotation[1] = new CollisionDetection.CollisionPrimitiveMesh(); 
            cadCollisionRotation[1].LoadFromFile(modelPath + "CSRotationRY.obj");
            cadCollisionRotation[2] = new CollisionDetection.CollisionPrimitiveMesh(); 
            cadCollisionRotation[2].LoadFromFile(modelPath + "CSRotationRZ.obj");

            Resize(length);
        }

        /// <summary>
        /// Visual models scale by percent, while collision meshes scale by percentC, which moves
        /// only 40 percent as far from 100. For example, percent 300 gives 100 + 200/2.5 = 180, and
        /// percent 50 gives 100 − 50/2.5 = 80.
        /// </summary>
        public void Resize(double percent)
        {
            double percentC = 100 - (100 - percent) / 2.5;

            cadTranslation[0].Resize(percent);
            cadTranslation[1].Resize(percent);
            cadTranslation[2].Resize(percent);

            cadCollisionTranslation[0].Resize(percentC);
            cadCollisionTranslation[1].Resize(percentC);
            cadCollisionTranslation[2].Resize(percentC);

            cadRotation[0].Resize(percent);
            cadRotation[1].Resize(percent);
            cadRotation[2].Resize(percent);

            cadCollisionRotation[0].Resize(percentC);
            cadCollisionRotation[1].Resize(percentC);
            cadCollisionRotation[2].Resize(percentC);
        }

        /// <summary>
        /// Copies t and o into xyz and abc, so later changes to the caller's vectors do not move
        /// the gizmo.
        /// </summary>
        public void SetPosition(DataTypes.Vector3 t, DataTypes.Vector3 o)
        {
            xyz = new DataTypes.Vector3(t);
            abc = new DataTypes.Vector3(o);

            position = new DataTypes.RobotState(xyz);

            // The matrix gets the ABC rotation while A, B and C are also stored, keeping both
            // forms of the pose in step.
            position.mat.ABCToMatrix(o.x, o.y, o.z);
            position.A = o.x;
            position.B = o.y;
            position.C = o.z;
            // Each box sits half a length out along its axis: column k of the rotation is the unit
            // axis k, scaled by 0.5·length and added to the translation column. With length 300,
            // cubeX's centre is 150 units along the frame's X.
            DataTypes.RobotState t1 = new DataTypes.RobotState(position);
            t1.mat[0, 3] += (float)(0.5 * length * t1.mat[0, 0]);
            t1.mat[1, 3] += (float)(0.5 * length * t1.mat[1, 0]);
            t1.mat[2, 3] += (float)(0.5 * length * t1.mat[2, 0]);
            cubeX.SetPosition(t1.mat);

            t1 = new DataTypes.RobotState(position);
            t1.mat[0, 3] += (float)(0.5 * length * t1.mat[0, 1]);
            t1.mat[1, 3] += (float)(0.5 * length * t1.mat[1, 1]);
            t1.mat[2, 3] += (float)(0.5 * length * t1.mat[2, 1]);
            cubeY.SetPosition(t1.mat);

            t1 = new DataTypes.RobotState(position);
            t1.mat[0, 3] += (float)(0.5 * length * t1.mat[0, 2]);
            t1.mat[1, 3] += (float)(0.5 * length * t1.mat[1, 2]);
            t1.mat[2, 3] += (float)(0.5 * length * t1.mat[2, 2]);
            cubeZ.SetPosition(t1.mat);

            // Collision meshes take the bare frame pose, because their geometry is already
            // modelled relative to the frame origin.
            cadCollisionTranslation[0].SetPosition(position.mat);
            cadCollisionTranslation[1].SetPosition(position.mat);
            cadCollisionTranslation[2].SetPosition(position.mat);

            cadCollisionRotation[0].SetPosition(position.mat);
            cadCollisionRotation[1].SetPosition(position.mat);
            cadCollisionRotation[2].SetPosition(position.mat);
        }

        /// <summary>
        /// Returns 40 times the change in the value ClosestPoint gives for the previous and current
        /// rays against lcs. For example, 0.2 then 0.35 yields 6. TestForSelection must have hit an
        /// axis first, or lcs is still null.
        /// </summary>
        public double Move(DataTypes.Vector3 lastNear, DataTypes.Vector3 lastFar, DataTypes.Vector3 near, DataTypes.Vector3 far)
        {
            DataTypes.Line t1 = new DataTypes.Line(lastNear, lastFar);
            DataTypes.Line t2 = new DataTypes.Line(near, far);

            double mov1 = lcs.ClosestPoint(t1);
            double mov2 = lcs.ClosestPoint(t2);

            return 40 * (mov2 - mov1);
        }

        /// <summary>
        /// The frame is always drawn from xyz, abc and length; in simple mode the pick boxes are
        /// drawn on top as well.
        /// </summary>
        public void UpdateGraphics(bool depthTest)
        {
            DrawCoordinateSystem(xyz, abc, length, depthTest);
            if (flagSimple)
            {
                cubeX.UpdateGraphics(true);
                cubeY.UpdateGraphics(true);
                cubeZ.UpdateGraphics(true);
            }
        }

        /// <summary>
        /// Maps scene axes to OpenGL axes as (x, z, −y), so data Z becomes GL up. A turns about GL
        /// Y, B negated turns about GL Z, and C turns about GL X.
        /// </summary>
        private void DrawCoordinateSystem(DataTypes.Vector3 t, DataTypes.Vector3 o, float length, bool depthTest)
        {
            double d = t.x;
            double h = -t.y;
            double w = t.z;

            // Depth testing is disabled here when requested, but it is re-enabled on exit whatever
            // its state was before the call.
            if (!depthTest)
                GL.Disable(EnableCap.DepthTest);

            GL.PushMatrix();

            // Lighting is turned off and is not restored, so it stays off after this call.
            GL.Disable(EnableCap.Lighting);
            GL.Translate(d, w, h);
            GL.Rotate((float)o.x, 0, 1, 0);
            GL.Rotate((-(float)o.y), 0, 0, 1);
            GL.Rotate((float)o.z, 1, 0, 0);

            if (!flagSimple)
            {
                // A zero colour array is passed for both colour arguments of Draw.
                float[] c = new float[3];
                
                if (flagRotation)
                {
                    cadRotation[0].Draw(c, c, Visualization.VizMode.Smooth);
                    cadRotation[1].Draw(c, c, Visualization.VizMode.Smooth);
                    cadRotation[2].Draw(c, c, Visualization.VizMode.Smooth);
                }
                else
                {
                    cadTranslation[0].Draw(c, c, Visualization.VizMode.Smooth);
                    cadTranslation[1].Draw(c, c, Visualization.VizMode.Smooth);
                    cadTranslation[2].Draw(c, c, Visualization.VizMode.Smooth);
                }              
            }
            else
            {
                // Each Cube rises along its local +Y. The blue one is GL up, which is data Z; the
                // rotation about Z turns local Y to GL +X for the red one, and the rotation about
                // the new X turns it to GL −Z, which is data +Y, for the green one.
                GL.Color3(0.0f, 0.0f, 0.8f);
                Cube(0.1f * length, length);
                GL.Color3(0.8f, 0.0f, 0.0f);
                GL.Rotate(-90, 0.0f, 0.0f, 1.0f);
                Cube(0.1f * length, length);
                GL.Color3(0.0f, 0.8f, 0.0f);
                GL.Rotate(-90f, 1.0f, 0.0f, 0.0f);
                Cube(0.1f * length, length);
                GL.Color3(0.1f, 0.1f, 0.1f);
                // Shifting down by 0.06·length centres the 0.12·length-tall cube on the origin,
                // since Cube spans y from 0 to height.
                GL.Translate(new Vector3(0.0f, -0.06f * length, 0.0f));
                Cube(0.12f * length, 0.12f * length);
            }

            GL.PopMatrix();

            GL.Enable(EnableCap.DepthTest);

        }

        /// <summary>
        /// Draws a box of the given width centred on the Y axis, from y = 0 up to height. It uses
        /// two passes: filled quads first, then outlined quads in a dark colour.
        /// </summary>
        private static void Cube(float width, float height)
        {
            GL.LineWidth(1.0f);
            // Only back faces are set to fill; front faces keep whatever polygon mode is current.
            GL.PolygonMode(MaterialFace.Back, PolygonMode.Fill);
            GL.Begin(PrimitiveType.Quads);

            // Top
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);

            // Right
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);
            GL.Vertex3(width / 2, 0, width / 2);

            // Front
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);

            // Bottom
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);

            // Left
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);

            // Back
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);

            GL.End();

            // Wireframe edges
            GL.PolygonMode(MaterialFace.Front, PolygonMode.Line);
            // Each face is listed with the reverse winding of the fill pass. The front-face Line
            // mode set just above stays in effect after return.
            GL.Begin(PrimitiveType.Quads);
            GL.Color3(0.1f, 0.1f, 0.1f);

            // Top
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, width / 2);

            // Right
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);
            GL.Vertex3(width / 2, height, -width / 2);

            // Front
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(width / 2, height, width / 2);

            // Bottom
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);

            // Left
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, height, width / 2);

            // Back
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);

            GL.End();
        }

        /// <summary>
        /// Tests the segment against X, then Z, then Y, and the first hit wins. A hit sets lcs,
        /// currentAxis and that axis's timestamp; with no hit it returns 0 and lcs is unchanged.
        /// </summary>
        public int TestForSelection(DataTypes.Vector3 start, DataTypes.Vector3 end, ref DataTypes.Vector3 ip)
        {
            int ret = 0;
            DataTypes.Vector3 intersection = new DataTypes.Vector3();

            if (flagSimple)
            {
                if (cubeX.TestIntersectionWithSegment(start, end, ref intersection) >= 0)
                {
                    ret = 1;
                    // The drag line runs 50 units either side of the box centre along the box's
                    // own axis, so its 100-unit length does not depend on the gizmo length.
                    lcs = new DataTypes.Line(cubeX.c - 50 * cubeX.u[0], cubeX.c + 50 * cubeX.u[0]);
                    hitTime = DateTime.Now;
                }
                else if (cubeZ.TestIntersectionWithSegment(start, end, ref intersection) >= 0)
                {
                    ret = 3;
                    lcs = new DataTypes.Line(cubeZ.c - 50 * cubeZ.u[2], cubeZ.c + 50 * cubeZ.u[2]);
                    hitTime3 = DateTime.Now;
                }
                else if (cubeY.TestIntersectionWithSegment(start, end, ref intersection) >= 0)
                {
                    ret = 2;
                    lcs = new DataTypes.Line(cubeY.c - 50 * cubeY.u[1], cubeY.c + 50 * cubeY.u[1]);
                    hitTime2 = DateTime.Now;
                }
            }
            else if (!flagRotation)
            {
                // Picking uses the meshes, but lcs still comes from the boxes, so SetPosition must
                // have placed both.
                if (cadCollisionTranslation[0].TestIntersectionWithSegment(start, end, ref intersection) >= 0)
                {
                    ret = 1;
                    lcs = new DataTypes.Line(cubeX.c - 50 * cubeX.u[0], cubeX.c + 50 * cubeX.u[0]);
                    hitTime = DateTime.Now;
                }
                else if (cadCollisionTranslation[2].TestIntersectionWithSegment(start, end, ref intersection) >= 0)
                {
                    ret = 3;
                    lcs = new DataTypes.Line(cubeZ.c - 50 * cubeZ.u[2], cubeZ.c + 50 * cubeZ.u[2]);
                    hitTime3 = DateTime.Now;
                }
                else if (cadCollisionTranslation[1].TestIntersectionWithSegment(start, end, ref intersection) >= 0)
                {
                    ret = 2;
                    lcs = new DataTypes.Line(cubeY.c - 50 * cubeY.u[1], cubeY.c + 50 * cubeY.u[1]);
                    hitTime2 = DateTime.Now;
                }
            }
            else
            {
                if (cadCollisionRotation[0].TestIntersectionWithSegment(start, end, ref intersection) >= 0)
                {
                    ret = 3;
                    lcs = new DataTypes.Line(cubeX.c - 50 * cubeX.u[0], cubeX.c + 50 * cubeX.u[0]);
                    hitTime = DateTime.Now;
                }
                else if (cadCollisionRotation[2].TestIntersectionWithSegment(start, end, ref intersection) >= 0)
                {
                    ret = 1;
                    lcs = new DataTypes.Line(cubeZ.c - 50 * cubeZ.u[2], cubeZ.c + 50 * cubeZ.u[2]);
                    hitTime3 = DateTime.Now;
                }
                else if (cadCollisionRotation[1].TestIntersectionWithSegment(start, end, ref intersection) >= 0)
                {
                    ret = 2;
                    lcs = new DataTypes.Line(cubeY.c - 50 * cubeY.u[1], cubeY.c + 50 * cubeY.u[1]);
                    hitTime2 = DateTime.Now;
                }
            }

            // Stored even when the result is 0, so a miss clears the remembered axis.
            currentAxis = ret;

            return ret;
        }
    }
}
