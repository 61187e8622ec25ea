using System;
using System.Linq;

namespace Programs
{
    /// <summary>
    /// Mode of replay
    /// <summary>
    public enum ReplayMode
    {
        /// <summary>
        /// Execute one command and stop
        /// <summary>
        Single,

        /// <summary>
        /// Executing continously commands from given command to end
        /// <summary>
        Repeat,

        /// <summary>
        /// Execute one command and stop. Wait for trigger to continue.
        /// <summary>
        Step,

        /// <summary>
        /// Executing continuously from given command to end without time indication
        /// <summary>
        Fast
    }
}
