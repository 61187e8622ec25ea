using System;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Delegate for a selection event
    /// </summary>
    public delegate void SelectionHandler(uint index);
}
