namespace DataTypes
{
    public struct BorderPoint
    {
        /// <summary>
        /// position of border point 
        /// </summary>
        public Vector3 pos;
        /// <summary>
        /// forward vector
        /// </summary>
        public Vector3 forward;
        /// <summary>
        /// normal on 1st surface 
        /// </summary>
        public Vector3 normal1;
        /// <summary>
        /// Normal on the second surface, completing the pair with normal1 at the border.
        /// </summary>
        public Vector3 normal2;
    }
}
