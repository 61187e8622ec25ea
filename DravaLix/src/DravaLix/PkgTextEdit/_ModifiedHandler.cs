using System;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Delegate for event if modified flag is changed
    /// </summary>
    public delegate void ModifiedHandler();
}
