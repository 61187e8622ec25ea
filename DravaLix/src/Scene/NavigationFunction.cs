namespace Scene
{
    /// <summary>
    /// What a drag with the left mouse button does in the scene.
    /// </summary>
    public enum NavigationFunction
    {
        NAV_SELECT,
        NAV_PAN,
        NAV_ROTATE,
        NAV_ZOOM
    }
}
