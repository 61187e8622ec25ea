namespace Programs
{
    /// <summary>
    /// Kind of command
    /// <summary>
    public enum CommandType
    {
        /// <summary>
        /// Joint motion command
        /// <summary>
        cmdTypeMotionJoint,

        /// <summary>
        /// Cartesian motion command
        /// <summary>
        cmdTypeMotionCartesian,

        /// <summary>
        /// Command for defining logic execution
        /// <summary>
        cmdTypeLogic
    }
}
