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

        [Fact]
        public void GlobalPoseIsTheLocalPoseMovedByThePlacement()
        {
            TestEnvironment.Prepare();
            Blackboard.Instance.SetPose(20, new RobotState(1000, 0, 500, 0, 0, 0));
            Blackboard.Instance.SetOffset(20, new Vector3(2000, 0, 0), new Vector3(90, 0, 0));
            RobotState global = new RobotState();
            Blackboard.Instance.GetPoseGlobal(20, ref global);
            Vector3 t = global.mat.GetColumnVector(3);
            Assert.Equal(2000, t.x, 2);
            Assert.Equal(1000, t.y, 2);
            Assert.Equal(500, t.z, 2);
            Assert.Equal(90, global.A, 3);
            Assert.Equal(1, global.mat[3, 3]);
        }
    }
}
