/*
 * Requested state for a digital output: set true, set false, or leave unchanged.
 */
namespace DravaLix.PkgDataTypes
{
    public enum DOutTargetState
    {
        TRUE = 0,
        FALSE = 1,
        NO_CHANGE = 2,
    }

}
