/*
 * Holds a line segment as start and end points plus two normals that default to (0, 0, 1).
 */
using DataTypes;

namespace Visualization
{
    /// <summary>
    /// Line.
    /// </summary>
    public class Line
    {
        public Vector3 start;
        public Vector3 end;
        public Vector3 normal1;
        public Vector3 normal2;

        public Line()
        {
            start = new Vector3();
            end = new Vector3();
            normal1 = new Vector3(0, 0, 1);
            normal2 = new Vector3(0, 0, 1);
        }

        /// <summary>
        /// Builds new vectors from each of l's vectors instead of sharing its references.
        /// </summary>
        public Line(Line l)
        {
            start = new Vector3(l.start);
            end = new Vector3(l.end);
            normal1 = new Vector3(l.normal1);
            normal2 = new Vector3(l.normal2);
        }
    }
}
