using System;

using OpenTK.Graphics.OpenGL;

using DataTypes;

namespace Scene
{
    /// <summary>
    /// Shapes the old GLU library drew, written with plain GL calls.
    /// </summary>
    public static class Glu
    {
        /// <summary>
        /// Draws a lit sphere of the given diameter around pos (world coordinates, z up) with
        /// slices segments around and slices / 2 from pole to pole; the current material applies.
        /// </summary>
        public static void DrawSphere(Vector3 pos, float size, int slices)
        {
            if (slices < 3) slices = 3;
            int stacks = Math.Max(2, slices / 2);
            float r = 0.5f * size;
            Vector3 c = Vector3.ToOpenGL(pos);

            for (int i = 0; i < stacks; i++)
            {
                double lat0 = Math.PI * (-0.5 + (double)i / stacks);
                double lat1 = Math.PI * (-0.5 + (double)(i + 1) / stacks);
                GL.Begin(PrimitiveType.QuadStrip);
                for (int j = 0; j <= slices; j++)
                {
                    double lng = 2 * Math.PI * j / slices;
                    double x = Math.Cos(lng), z = Math.Sin(lng);

                    GL.Normal3(x * Math.Cos(lat1), Math.Sin(lat1), z * Math.Cos(lat1));
                    GL.Vertex3(c.x + r * x * Math.Cos(lat1), c.y + r * Math.Sin(lat1), c.z + r * z * Math.Cos(lat1));
                    GL.Normal3(x * Math.Cos(lat0), Math.Sin(lat0), z * Math.Cos(lat0));
                    GL.Vertex3(c.x + r * x * Math.Cos(lat0), c.y + r * Math.Sin(lat0), c.z + r * z * Math.Cos(lat0));
                }
                GL.End();
            }
        }
    }
}
