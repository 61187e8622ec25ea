using DataTypes;

namespace CollisionDetection
{
    /// <summary>
    /// Triangle of a collision mesh, vertices a, b, c.
    /// </summary>
    public class triangle
    {
        public Vector3 a;
        public Vector3 b;
        public Vector3 c;

        public triangle()
        {
            a = new Vector3();
            b = new Vector3();
            c = new Vector3();
        }

        public triangle(Vector3 pa, Vector3 pb, Vector3 pc)
        {
            a = new Vector3(pa);
            b = new Vector3(pb);
            c = new Vector3(pc);
        }
    }
}
