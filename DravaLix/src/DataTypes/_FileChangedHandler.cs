namespace DataTypes
{
    /// <summary>
    /// Handler for file changed event
    /// </summary>
    public delegate void FileChangedHandler(string file);
}
