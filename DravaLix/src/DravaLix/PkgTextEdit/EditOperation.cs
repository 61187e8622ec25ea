/*
 * Abstract base shared by every edit record pushed onto the undo buffer.
 */
namespace DravaLix.PkgTextEdit
{
    public abstract class EditOperation
    {

    }
}
