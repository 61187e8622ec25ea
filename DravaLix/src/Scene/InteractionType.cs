namespace Scene
{
    /// <summary>
    /// Interaction type for mouse selection
    /// </summary>
    public enum InteractionType { Select, Pan, Rotate };
}
