/*
 * Two-valued choice between dependent and independent kinematics for an external axis.
 */
namespace DravaLix.PkgHardware
{
    public enum ExternalAxisKinematic
    {
        Dependent,
        Independent
    }
}
