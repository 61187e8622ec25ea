/*
 * Pairs a MatrixDefinition with a static flag, which is false unless the caller passes true.
 */
namespace Programs
{
    public class MemoryMatrix
    {
        public bool flagStatic;
        public MatrixDefinition MatrixDefinition;

        public MemoryMatrix(MatrixDefinition definition, bool isStatic = false)
        {
            flagStatic = isStatic;
            MatrixDefinition = definition;
        }
    }

}
