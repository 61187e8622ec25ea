using System;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Delegate for command value change event: Two commands have been swapped.
    /// <summary>
    public delegate void SwapCommandsHandler(SwapCommands operation);
}
