using System;
using System.Collections.Generic;
using DataTypes;
using DravaLix.PkgSensor;
using DravaLix.PkgSensor.Manager;
using Xunit;

namespace DravaLix.Tests
{
    public class SensorTests
    {
        [Fact]
        public void LidarTargetEvaluationFitsTheTargetOutline()
        {
            var target = new Pose(0.9, 0.05, 4.0 * Math.PI / 180.0);
            Vector3[] outline = { new Vector3(0.0, 0.3, 0.0), new Vector3(0.0, 0.1, 0.0), new Vector3(0.1, 0.0, 0.0),
                new Vector3(0.0, -0.1, 0.0), new Vector3(0.0, -0.3, 0.0) };
            var points = new List<LidarPoint>();
            for (int s = 0; s < 4; s++)
            {
                for (int k = 0; k < 10; k++)
                {
                    Vector3 p = outline[s] + (outline[s + 1] - outline[s]) * (k / 10.0f);
                    p.RotateZRad(target.HeadingRad);
                    var lp = new LidarPoint(new Vector3(p.x + target.x, p.y + target.y, 0.0));
                    lp.valid = true;
                    points.Add(lp);
                }
            }

            var lte = new LidarTargetEvaluation();
            Pose fit = new Pose();
            double residual = lte.SetScanPoints(points.ToArray(), new Pose(0.85, 0.0, 0.0), ref fit);

            Assert.True(residual < 0.02, residual.ToString());
            Assert.True(Pose.Distance(target, fit) < 0.01, fit.ToString());
            Assert.Equal(target.HeadingDeg, fit.HeadingDeg, 0);

            // points outside the search box do not count: none left, the target is not found
            var far = points.ConvertAll(p => new LidarPoint(p.Position + new Vector3(1.0, 0.0, 0.0)) { valid = true });
            Assert.Throws<Exception>(() => lte.SetScanPoints(far.ToArray(), new Pose(1.85, 0.0, 0.0), ref fit));
        }

        [Fact]
        public void SensorStatusTellsTheSimulatedLidarAndTheMissingCamera()
        {
            TestEnvironment.Prepare();
            SensorManager.Instance.Init(null, "Differential");
            try
            {
                bool connected = false;
                string status = "";
                int value = 0;
                SensorManager.Instance.GetSensorStatus("LidarFront", ref connected, ref status, ref value);
                Assert.True(connected, status);
                SensorManager.Instance.GetSensorStatus("RealSense", ref connected, ref status, ref value);
                Assert.False(connected);
                Assert.Equal("No RealSense configured", status);
            }
            finally
            {
                SensorManager.Instance.Disconnect();
            }
        }
    }
}
