namespace DataTypes
{
    /// <summary>
    /// Handler for general changed event
    /// </summary>
    public delegate void ChangedHandler();
}
