namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Handler for program start selection
    /// <summary>
    public delegate void RequestSetStartHandler(string fileName, uint number);
}
