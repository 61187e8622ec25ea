namespace Programs
{
    /// <summary>
    /// Handler for variable update event
    /// <summary>
    public delegate void VariableUpdateHandler(string variableName);
}
