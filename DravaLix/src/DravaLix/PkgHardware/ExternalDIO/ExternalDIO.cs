namespace DravaLix.PkgHardware.ExternalDIO
{
    /// <summary>
    /// Base class for add-on digital I/O devices, whose local indices are placed into the global
    /// signal numbering through the offsets below.
    /// </summary>
    public abstract class ExternalDIO
    {
       /// <summary>
       /// These are read-only and return 0 unless a derived class overrides them.
       /// </summary>
       virtual public int DInCount { get; }
       virtual public int DOutCount { get; }

        /// <summary>
        /// First global input signal
        /// </summary>
        public int DInOffset { get; set; }

        /// <summary>
        /// First global ouput signal
        /// </summary>
        public int DOutOffset { get; set; }

        /// <summary>
        /// Initialize with the given output and input offsets
        /// </summary>
        public ExternalDIO(int DOutOffset, int DInOffset) { this.DOutOffset = DOutOffset; this.DInOffset = DInOffset; }

        /// <summary>
        /// Get digital input state with device idx idx (i.e. POKeys deviceID)
        /// </summary>
        public abstract bool GetDIn(int idx);
        
        /// <summary>
        /// Get digital output state with device idx idx (i.e. POKeys deviceID)
        /// </summary>
        public abstract bool GetDOut(int idx);

        /// <summary>
        /// Set digital output state with device idx idx (i.e. POKeys deviceID)
        /// </summary>
        public abstract void SetDOut(int idx, bool state);

        /// <summary>
        /// Function to start communication stopping loop, set state etc...
        /// </summary>
        public abstract void Start();

        /// <summary>
        /// Function to stop the device
        /// </summary>
        public abstract void Stop();
    }
}
