/*
 * Holds the inputs for the motion models: an odometry step given as a translation vector, a
 * rotation in radians and the odometry pose it was taken at, and a velocity command given as speed
 * and turn rate. The three-argument constructor builds new Vector3 and Pose objects from the ones
 * it is given.
 */
using DravaLix.PkgSensor;

using System;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Navigation
{
    public class ControlPosition
    {
        const double rad2deg = 180.0 / Math.PI;

        public DataTypes.Vector3 deltaPos = new DataTypes.Vector3();
        public double deltaRot;
        public DataTypes.Pose currentOdoPOs = new DataTypes.Pose();

        public ControlPosition()
        {
            deltaPos = new DataTypes.Vector3();
            deltaRot = 0;
            currentOdoPOs = new DataTypes.Pose();
        }
        public ControlPosition(DataTypes.Vector3 dp, double dr, DataTypes.Pose cp)
        {
            deltaPos = new DataTypes.Vector3(dp);
            deltaRot = dr;
            currentOdoPOs = new DataTypes.Pose(cp);
        }

        override public string ToString()
        {
            // The rotation is stored in radians but printed in degrees, so a deltaRot of Math.PI /
            // 2 prints as 90.
            return deltaPos.ToString()+" "+(deltaRot*rad2deg).ToString();
        }
    }

    class ControlVelocity
    {
        public double vel;
        public double omega;

        public ControlVelocity(double v, double r)
        {
            vel = v;
            omega = r;
        }
    }
}
