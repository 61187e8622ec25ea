namespace DataTypes
{
    /// <summary>
    /// State of an LED: Off, blinking, steady on
    /// </summary>
    public enum LEDState
    {
        /// <summary>
        /// Grey LED
        /// </summary>
        Grey,

        /// <summary>
        /// Green LED on steady
        /// </summary>
        GreenSteady,

        /// <summary>
        /// LED blinking slowly
        /// </summary>
        GreenBlinking,

        /// <summary>
        /// Red LED (rapidly) blinking
        /// </summary>
        RedBlinking
    }
}
