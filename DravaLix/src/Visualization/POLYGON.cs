/*
 * Defines a triangle as three vertices, each carrying a normal, a position and a color vector.
 */
using System;

using DataTypes;

namespace Visualization
{
    public class VERTEX
    {
        public Vector3 Nor = new Vector3();
        public Vector3 Pos = new Vector3();
        /// <summary>
        /// Color starts at -1 in every component rather than at an ordinary color value.
        /// </summary>
        public Vector3 Col = new Vector3(-1, -1, -1);
    }
    /// <summary>
    /// Part of the Object
    /// </summary>
    public class POLYGON
    {
        public VERTEX[] Verts = new VERTEX[3];
        /// <summary>
        /// Constructor
        /// </summary>
        public POLYGON()
        {
            // All three slots are filled, so no vertex is null after construction.
            Verts = new VERTEX[3];
            Verts[0] = new VERTEX();
            Verts[1] = new VERTEX();
            Verts[2] = new VERTEX();
        }
    }
}
