using NModbus;
using System.Windows;
using Programs;
using System.Windows.Threading;

namespace DravaLix.PkgModbus
{
    /// <summary>
    /// The data store for the server.
    /// </summary>
    public class DataStore : ISlaveDataStore
    {
        // Modbus data sources
        private readonly CoilSource CoilSource;
        /// <summary>
        /// All three sources are built on one SharedData instance, so a value written through one
        /// is visible through the others.
        /// </summary>
        private readonly InputRegisterSource InputRegisterSource;
        private readonly HoldingRegistersSource HoldingRegisterSource;

        public event LicenseExpiredEvent LicenseExpired;

        /// <summary>
        /// Constructor, creates the register/coil sources on shared data.
        /// </summary>
        public DataStore()
        {
            // Created once per store; every source must receive this same instance or their arrays
            // drift apart.
            SharedData sharedData = new SharedData();

            CoilSource = new CoilSource(sharedData);
            InputRegisterSource = new InputRegisterSource(sharedData);
            HoldingRegisterSource = new HoldingRegistersSource(sharedData);

            // Any source that finds the feature unlicensed raises this, and the store forwards it
            // as a single event to its own subscribers.
            CoilSource.LicenseExpired += OnLicenseExpired;
            InputRegisterSource.LicenseExpired += OnLicenseExpired;
            HoldingRegisterSource.LicenseExpired += OnLicenseExpired;
        }

        private void OnLicenseExpired()
        {
            LicenseExpired?.Invoke();
        }

        #region Create Point Source
        /// <summary>
        /// Create a point source for discrete coils.
        /// </summary>
        public IPointSource<bool> CoilDiscretes
        {
            // Discretes and inputs both return the same coil source, so reads of either table go
            // through one object.
            get { return CoilSource; }
        }

        /// <summary>
        /// Create an data source for inputs.
        /// </summary>
        public IPointSource<bool> CoilInputs
        {
            get { return CoilSource; }
        }

        /// <summary>
        /// Create an data source for holding registers.
        /// </summary>
        public IPointSource<ushort> HoldingRegisters
        {
            get { return HoldingRegisterSource; }
        }

        /// <summary>
        /// Create an data source for input registers.
        /// </summary>
        public IPointSource<ushort> InputRegisters
        {
            get { return InputRegisterSource; }
        }
        #endregion Create Point Source

        public delegate void LicenseExpiredEvent();
    }
}
