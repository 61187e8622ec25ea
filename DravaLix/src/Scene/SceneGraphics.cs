using System;

using OpenTK.Graphics.OpenGL;

using DataTypes;

namespace Scene
{
    /// <summary>
    /// The camera of the 3D scene and small drawing helpers. The camera looks at the scene from
    /// CamTrans (OpenGL units, the scene being drawn with y up), turned by CamRotX about the
    /// horizontal and CamRotY about the vertical axis, both in degrees.
    /// </summary>
    public class SceneGraphics
    {
        /// <summary>
        /// Translation of the scene in front of the camera; z is the distance (negative).
        /// </summary>
        public Vector3 CamTrans = new Vector3(0, -300, -3000);
        public float CamRotX = 20;
        public float CamRotY = -30;

        public float FieldOfViewDeg = 45;
        public float NearPlane = 10;
        public float FarPlane = 100000;

        private int m_Width = 1;
        private int m_Height = 1;

        /// <summary>
        /// Sets viewport and perspective for a drawing area of width × height pixels.
        /// </summary>
        public void SetProjection(int width, int height)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            GL.Viewport(0, 0, m_Width, m_Height);
            GL.MatrixMode(MatrixMode.Projection);
            OpenTK.Matrix4 proj = Projection();
            GL.LoadMatrix(ref proj);
            GL.MatrixMode(MatrixMode.Modelview);
        }

        /// <summary>
        /// Loads the camera into the model view matrix.
        /// </summary>
        public void ApplyCamera()
        {
            GL.MatrixMode(MatrixMode.Modelview);
            OpenTK.Matrix4 view = View();
            GL.LoadMatrix(ref view);
        }

        private OpenTK.Matrix4 Projection()
        {
            return OpenTK.Matrix4.CreatePerspectiveFieldOfView((float)(FieldOfViewDeg * Math.PI / 180.0), (float)m_Width / m_Height, NearPlane, FarPlane);
        }

        /// <summary>
        /// Camera matrix in OpenTK's row-vector convention: rotate about y, then about x, then
        /// translate.
        /// </summary>
        private OpenTK.Matrix4 View()
        {
            return OpenTK.Matrix4.CreateRotationY((float)(CamRotY * Math.PI / 180.0)) *
                   OpenTK.Matrix4.CreateRotationX((float)(CamRotX * Math.PI / 180.0)) *
                   OpenTK.Matrix4.CreateTranslation(CamTrans.x, CamTrans.y, CamTrans.z);
        }

        /// <summary>
        /// The ray under pixel (x, y) from the near to the far plane, in world coordinates (z up).
        /// </summary>
        public void GetRay(int x, int y, out Vector3 near, out Vector3 far)
        {
            OpenTK.Matrix4 inv = OpenTK.Matrix4.Invert(View() * Projection());
            float nx = 2.0f * x / m_Width - 1.0f;
            float ny = 1.0f - 2.0f * y / m_Height;
            near = Vector3.FromOpenGL(Unproject(inv, nx, ny, -1.0f));
            far = Vector3.FromOpenGL(Unproject(inv, nx, ny, 1.0f));
        }

        private static Vector3 Unproject(OpenTK.Matrix4 inv, float x, float y, float z)
        {
            OpenTK.Vector4 v = OpenTK.Vector4.Transform(new OpenTK.Vector4(x, y, z, 1.0f), inv);
            if (Math.Abs(v.W) < 1e-12f) v.W = 1e-12f;
            return new Vector3(v.X / v.W, v.Y / v.W, v.Z / v.W);
        }

        /// <summary>
        /// Pan: moves the scene by a pixel distance, scaled with the viewing distance so the scene
        /// follows the mouse.
        /// </summary>
        public void Pan(int dx, int dy)
        {
            float scale = 2.0f * Math.Abs(CamTrans.z) * (float)Math.Tan(FieldOfViewDeg * Math.PI / 360.0) / m_Height;
            CamTrans.x += dx * scale;
            CamTrans.y -= dy * scale;
        }

        public void Rotate(int dx, int dy)
        {
            CamRotY += 0.5f * dx;
            CamRotX += 0.5f * dy;
        }

        /// <summary>
        /// Zoom: a positive amount moves the camera closer, by a tenth of the distance per step.
        /// </summary>
        public void Zoom(double amount)
        {
            CamTrans.z *= (float)Math.Pow(0.9, amount);
            if (CamTrans.z > -NearPlane) CamTrans.z = -NearPlane;
        }

        /// <summary>
        /// Draws the axes of a pose (x red, y green, z blue) with the given length; the pose is in
        /// world coordinates (z up).
        /// </summary>
        public static void DrawPose(float size, Matrix44 pose)
        {
            Vector3 o = Vector3.ToOpenGL(pose * Vector3.Zero);
            Vector3 px = Vector3.ToOpenGL(pose * new Vector3(size, 0, 0));
            Vector3 py = Vector3.ToOpenGL(pose * new Vector3(0, size, 0));
            Vector3 pz = Vector3.ToOpenGL(pose * new Vector3(0, 0, size));

            GL.Disable(EnableCap.Lighting);
            GL.LineWidth(3);
            GL.Begin(PrimitiveType.Lines);
            GL.Color3(1.0f, 0.0f, 0.0f);
            GL.Vertex3(o.x, o.y, o.z); GL.Vertex3(px.x, px.y, px.z);
            GL.Color3(0.0f, 1.0f, 0.0f);
            GL.Vertex3(o.x, o.y, o.z); GL.Vertex3(py.x, py.y, py.z);
            GL.Color3(0.0f, 0.0f, 1.0f);
            GL.Vertex3(o.x, o.y, o.z); GL.Vertex3(pz.x, pz.y, pz.z);
            GL.End();
            GL.LineWidth(1);
            GL.Enable(EnableCap.Lighting);
        }
    }
}
