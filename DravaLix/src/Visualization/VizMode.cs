namespace Visualization
{
    /// <summary>
    /// How a model is drawn: shaded, flat, as wire frame, or marked as selected or highlighted
    /// (the last two are set per joint by VisualizationBase.Visualization).
    /// </summary>
    public enum VizMode
    {
        Smooth,
        Solid,
        WireFrame,
        Selected,
        Highlighted
    }
}
