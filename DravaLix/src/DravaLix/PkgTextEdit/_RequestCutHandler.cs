using System;
using System.Collections.Generic;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Request cut of commands handler
    /// <summary>
    public delegate void RequestCutHandler(IEnumerable<uint> numbers, Guid id);
}
