namespace DravaLix.PkgSensor
{
    /// <summary>
    /// Tag family in AprilTags3
    /// </summary>
    public enum AprilTagFamily
    {
        /// <summary>
        /// Values follow declaration order from zero, starting with tag16h5.
        /// </summary>
        tag16h5,
        tag25h9,
        tag36h11,
        tagCircle21h7,
        tagCircle49h12,
        tagCustom48h12,
        tagStandard41h12,
        tagStandard52h13,
    }
}
