namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Delegat for deletion event: An instruction was deleted.
    /// <summary>
    public delegate void DeletionHandler(DeleteOperation operation);
}
