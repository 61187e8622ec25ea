/*
 * Declares two classes with the same fields and defaults: a list of triangles, a color, a list of
 * line lists used as borders, and a name set to "na".
 */
using System.Collections.Generic;

using DataTypes;

namespace Visualization
{
    /// <summary>
    /// General surface object with no restrictions.
    /// </summary>
    public class SURFACE
    {
        public List<POLYGON> polys;
        public Vector3 color;

        public List<List<Line>> borders;
        public string name;

        public SURFACE()
        {
            polys = new List<POLYGON>();
            borders = new List<List<Line>>();
            color = new Vector3();
            name = "na";
        }
    }
    /// <summary>
    /// General surface object with no restrictions.
    /// </summary>
    public class PATCH
    {
        public List<POLYGON> polys;
        public Vector3 color;

        public List<List<Line>> borders;
        public string name;

        /// <summary>
        /// PATCH sets up exactly what SURFACE does, but the two types share no base class, so one
        /// cannot stand in for the other.
        /// </summary>
        public PATCH()
        {
            polys = new List<POLYGON>();
            borders = new List<List<Line>>();
            color = new Vector3();
            name = "na";
        }
    }

}
