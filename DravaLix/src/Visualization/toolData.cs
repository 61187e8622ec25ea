namespace Visualization
{
    /// <summary>
    /// Data for tool object in visualisation
    /// </summary>
    public struct toolData
    {
        /// <summary>
        /// ID number of tool (currently not used)
        /// </summary>
        public string ID;

        /// <summary>
        /// name of tool (currently not used)
        /// </summary>
        public string Name;

        /// <summary>
        /// Standard offset for tool with respect to flange
        /// </summary>
        public DataTypes.Vector3 offsetTrans;

        /// <summary>
        /// Standard orientation offset for tool with respect to flange
        /// </summary>
        public DataTypes.Vector3 offsetOri;

        /// <summary>
        /// default CAD model for tool
        /// </summary>
        public CADModel CADstandard;

        /// <summary>
        /// current CAD model for tool (to show alternative tools or without tool)
        /// </summary>
        public CADModel CADactive;

    }//end struct
}//end namespace
