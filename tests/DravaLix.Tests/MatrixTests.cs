using DataTypes;
using Xunit;

namespace DravaLix.Tests
{
    public class MatrixTests
    {
        [Fact]
        public void PoseGivesBackItsAnglesAndItsInverseUndoesIt()
        {
            var state = new RobotState(100, -50, 300, 30, -20, 45);

            double a = 0, b = 0, c = 0;
            state.mat.MatrixToABC(ref a, ref b, ref c);
            Assert.Equal(30, a, 3);
            Assert.Equal(-20, b, 3);
            Assert.Equal(45, c, 3);

            Matrix44 product = state.mat * Matrix44.inverse(state.mat);
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    Assert.Equal(i == j ? 1.0 : 0.0, product[i, j], 4);
        }
    }
}
