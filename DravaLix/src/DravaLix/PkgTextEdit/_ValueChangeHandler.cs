using System;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Delegate for command value change event: A value within a command has been changed
    /// <summary>
    public delegate void ValueChangeHandler(ValueChange change);
}
