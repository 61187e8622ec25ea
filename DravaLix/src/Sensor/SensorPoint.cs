namespace Sensor
{
    /// <summary>
    /// One point of a line-laser profile: position x along the line and distance z (mm), with the
    /// intensity of its reflection.
    /// </summary>
    public struct SensorPoint
    {
        public double x;
        public double z;
        public double intensity;
    }
}
