/*
 * Search state of an LTE link: idle at zero, then searching, then found.
 */
namespace DravaLix.PkgSensor
{
    public enum LTEStatus
    {
        idle=0,
        searching,
        found
    }
}
