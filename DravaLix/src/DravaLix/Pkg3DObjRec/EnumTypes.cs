/*
 * Enumerations for visualization choices, four neighbor directions and a usage status; each member
 * has an explicit integer value starting at zero.
 */
namespace DravaLix.Pkg3DObjRec
{
    public enum VizOptions
    {
        depthPure = 0,
        depthAugmented = 1,
        normals = 2,
        threeDim = 3,
        Eightbit = 4,
    }

    public enum Neighbors
    {
        front = 0,
        back = 1,
        right = 2,
        left = 3
    }

    public enum Usage
    {
        fresh = 0,
        exterior = 1,
        fault = 2,
        used = 3
    }
}
