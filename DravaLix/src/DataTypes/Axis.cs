/*
 * Names the three Cartesian axes X, Y and Z.
 */
using System.Linq.Expressions;

namespace DataTypes
{
    public enum Axis
    {
        X, Y, Z
    }
}
