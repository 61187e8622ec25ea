/*
 * Checks collision handling of robot models against other objects. The theory builds a
 * variable-joint folder for each Cartesian robot type and copies that type's robot file into it.
 * It writes a cube mesh as the corner piece, places an overlapping cube box and collects the
 * collision messages logged while testing. The fact mounts the linear delta robot turned about z
 * and checks where one mover ends up after a new RobotState is set.
 */
using System;
using System.IO;
using CollisionDetection;
using DataTypes;
using Xunit;

namespace DravaLix.Tests
{
    public class CollisionTests
    {
        /// <summary>
        /// An 8-vertex, 6-quad OBJ mesh of an axis-aligned cube with edge 100 that spans 0..100 on
        /// each axis from its own origin.
        /// </summary>
        const string Cube = "v 0 0 0\nv 100 0 0\nv 100 100 0\nv 0 100 0\nv 0 0 100\nv 100 0 100\nv 100 100 100\nv 0 100 100\n" +
            "f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n";

        // The shipped robot files have variable joints with a base of 1000 x 400; its far corner,
        // piece 9 (Joint0_9.obj), sits at (1000, 400, 0), away from the axes at the origin.
        [Theory]
        [InlineData("Cartesian1Axis")]
        [InlineData("Cartesian2AxisPlane")]
        [InlineData("Cartesian3Axis")]
        public void ABoxOnTheCornerOfAVariableJointBaseCollidesWithThatPiece(string type)
        {
            TestEnvironment.Prepare();
            string dir = Path.Combine(Blackboard.Instance.DataDirectory, "Robots", "Variable" + type);
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Blackboard.Instance.DataDirectory, "Robots", type, type + ".xml"), Path.Combine(dir, type + ".xml"), true);
            // The cube becomes the mesh of piece 9, so that piece spans 1000..1100, 400..500 and
            // 0..100 at the corner position given above.
            File.WriteAllText(Path.Combine(dir, "Joint0_9.obj"), Cube);
            // Picks the robot class that matches the type under test, so each InlineData case runs
            // its own Cartesian model.
            CollisionObject robot = type == "Cartesian1Axis" ? new CollisionObjectRobotCartesian1Axis("VG", type)
                : type == "Cartesian2AxisPlane" ? (CollisionObject)new CollisionObjectRobotCartesian2AxisPlane("VG", type)
                : new CollisionObjectRobotCartesian3Axis("VG", type);
            robot.Init(Blackboard.Instance.DataDirectory + "\\Robots\\Variable" + type + "\\" + type + ".xml");
            CollisionObjectStatic box = new CollisionObjectStatic("Box", "StaticObject");
            File.WriteAllText(Path.Combine(dir, "box.obj"), Cube);
            ((CollisionPrimitiveMesh)box.primitives[0]).LoadFromFile(Path.Combine(dir, "box.obj"));
            // Moving the box to (1050, 450, 50) makes it span 1050..1150, 450..550 and 50..150,
            // which overlaps piece 9 by 50 on every axis but stays away from the axes at the
            // origin.
            box.UpdatePosition(new Vector3(1050, 450, 50), new Vector3());

            var collisions = new System.Collections.Generic.List<string>();
            // Only messages for robot VG are kept, so collisions logged by other objects do not
            // affect the assertions.
            Log.EventAddedHandler handler = e => { if (e.RenderedMessage.StartsWith("Collision VG")) collisions.Add(e.RenderedMessage); };
            Log.Instance.EventAdded += handler;
            try
            {
                robot.TestCollision(box);
                Assert.NotEmpty(collisions);
                // Every collected message must name piece VG_A0_9 and the box, so any other robot
                // piece that reports a hit fails the test.
                Assert.All(collisions, m => Assert.StartsWith("Collision VG_A0_9 - Box", m));
            }
            finally
            {
                // The handler is removed in finally because the log is a shared instance and would
                // otherwise keep collecting in later tests.
                Log.Instance.EventAdded -= handler;
            }
        }

        // Mounted turned by 90 degrees about z, mover 2 (rail at 120 degrees) starts at the rail
        // point (250, 0, 600) turned by 210 degrees and is itself turned by 210 degrees.
        [Fact]
        public void DeltaLinearMoversTurnWithTheBase()
        {
            TestEnvironment.Prepare();
            CollisionObjectRobotDeltaLinear robot = new CollisionObjectRobotDeltaLinear("DL", "DeltaLinear");
            // The first component carries the 90 degree turn about z, which adds to the 120 degree
            // rail angle to give the 210 degrees checked below.
            robot.offsetOri = new Vector3(90, 0, 0);
            robot.Init(Blackboard.Instance.DataDirectory + "\\Robots\\DeltaLinear\\DeltaLinear.xml");
            robot.SetPosition(new RobotState());
            Matrix44 mover = robot.primitives[2].position;
            // Worked through: 250 * cos 210° = -216.5 and 250 * sin 210° = -125, while z stays at
            // 600.
            Assert.Equal(-216.5, mover[0, 3], 1);
            Assert.Equal(-125.0, mover[1, 3], 1);
            Assert.Equal(600.0, mover[2, 3], 1);
            // The first column of the mover's matrix is its x axis, which must point at 210
            // degrees: (cos 210°, sin 210°) ≈ (-0.866, -0.5).
            Assert.Equal(Math.Cos(210 * Math.PI / 180), mover[0, 0], 3);
            Assert.Equal(Math.Sin(210 * Math.PI / 180), mover[1, 0], 3);
        }
    }
}
