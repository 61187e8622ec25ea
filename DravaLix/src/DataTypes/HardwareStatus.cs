namespace DataTypes
{
    /// <summary>
    /// This type comprises small push-elements that represent drive variables.
    /// <summary>
    public struct HardwareStatus
    {
        /// <summary>
        /// array of joint positions (actual values)
        /// <summary>
        public double[] jointPosition;

        /// <summary>
        /// array of joint currents (actual values)
        /// <summary>
        public double[] currents;

        /// <summary>
        /// array of diverse values (actual values)
        /// <summary>
        public double[] divValues;
    }
}
