namespace Programs
{
    /// <summary>
    /// This enumeration holds possible program run states
    /// </summary>
    public enum RunState
    {
        /// <summary>
        /// Program is not running
        /// <summary>
        NotRunning,

        /// <summary>
        /// Program is running
        /// <summary>
        Running,

        /// <summary>
        /// Program is paused
        /// <summary>
        Paused
    }
}
