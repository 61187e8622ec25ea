namespace Visualization
{
    /// <summary>
    /// Internal data for representation of process point cloud
    /// </summary>
    internal struct processPoint
    {
        /// <summary>
        /// Data value: position
        /// </summary>
        public DataTypes.Vector3 pos;

        /// <summary>
        /// Data value: temperature
        /// </summary>
        public float temp;
    }
}
