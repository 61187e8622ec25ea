using System;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Delegate for insertion event: An instruction was inserted.
    /// <summary>
    public delegate void InsertionHandler(InsertOperation operation);
}
