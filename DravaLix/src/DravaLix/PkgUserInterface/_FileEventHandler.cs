namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Handler for file event
    /// </summary>
    public delegate void FileEventHandler(string filename);
}
