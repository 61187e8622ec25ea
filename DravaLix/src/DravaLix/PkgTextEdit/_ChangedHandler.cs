/*
 * Parameterless callback type for change notifications in the text-edit package.
 */
namespace DravaLix.PkgTextEdit
{
    public delegate void ChangedHandler();
}
