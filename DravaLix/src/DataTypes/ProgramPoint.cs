using System.Collections.Generic;

namespace DataTypes
{
    /// <summary>
    /// wayPoints is a reference, so a default point has it null; check it before iterating.
    /// </summary>
    public struct ProgramPoint
    {
        // Point type
        public string type;

        // Point number
        public int nr;

        // Position
        public DataTypes.Matrix44 position;

        // Text after checksum
        public string description;

        // waypoints for arc motions
        public List<Vector3> wayPoints;
    }
}
