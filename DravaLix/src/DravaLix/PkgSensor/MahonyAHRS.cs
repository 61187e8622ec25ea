using System;

namespace DravaLix.PkgSensor {
	// Mahony scheme uses proportional and integral filtering on
	// the error between estimated reference vectors and
	// measured ones.
	public class MahonyAHRS {
		public float SamplePeriod {
			get;
			set;
		}
		public float Kp {
			get;
			set;
		}
		public float Ki {
			get;
			set;
		}

		/// <summary>
		/// Stored as w, x, y, z. Update writes into this same array, so a held reference sees each
		/// new estimate.
		/// </summary>
		public float[] Quaternion {
			get;
			set;
		}

		/// <summary>
		/// Per-axis running sum of the correction error, added once per sample without scaling by
		/// SamplePeriod.
		/// </summary>
		private float[] eInt {
			get;
			set;
		}

		/// <summary>
		/// Defaults give proportional gain 1 and no integral term.
		/// </summary>
		public MahonyAHRS(float samplePeriod)
		  : this(samplePeriod, 1f, 0f) {
		}
		public MahonyAHRS(float samplePeriod, float kp)
		  : this(samplePeriod, kp, 0f) {
		}
		public MahonyAHRS(float samplePeriod, float kp, float ki) {
			this.SamplePeriod = samplePeriod;
			this.Kp = kp;
			this.Ki = ki;
			this.Quaternion = new float[] { 1f, 0f, 0f, 0f};
			this.eInt = new float[] { 0, 0, 0 };
		}
		// Using x y and z for the accelerometer suggests acceleration has the same units as
		// gyroscope (which is being integrated).  This problem is treated in the algorithm
		// by normalising the accelerometer signal.

		public void Update(float gx, float gy, float gz, float ax, float ay, float az,
		  float mx, float my, float mz) {
			// One fusion step. Gyro rates must be in radians per unit of SamplePeriod.
			// Accelerometer and magnetometer are used only as directions, so their scale does not
			// matter. A zero-length accelerometer or magnetometer vector returns before any state
			// changes.
			float q1 = Quaternion[0], q2 = Quaternion[1], q3 = Quaternion[2], q4 = Quaternion[3]; // short name local variable for readability
			float norm;
			float hx, hy, bx, bz;
			float vx, vy, vz, wx, wy, wz;
			float ex, ey, ez;
			float pa, pb, pc;

			// Auxiliary variables to avoid repeated arithmetic
			float q1q1 = q1 * q1;
			float q1q2 = q1 * q2;
			float q1q3 = q1 * q3;
			float q1q4 = q1 * q4;
			float q2q2 = q2 * q2;
			float q2q3 = q2 * q3;
			float q2q4 = q2 * q4;
			float q3q3 = q3 * q3;
			float q3q4 = q3 * q4;
			float q4q4 = q4 * q4;

			// Normalise accelerometer measurement
			norm = (float)System.Math.Sqrt(ax * ax + ay * ay + az * az);
			if(norm == 0f) return; // handle NaN
			norm = 1 / norm;
			ax *= norm;
			ay *= norm;
			az *= norm;

			// Normalise magnetometer measurement
			norm = (float)System.Math.Sqrt(mx * mx + my * my + mz * mz);
			if(norm == 0f) return; // handle NaN
			norm = 1 / norm;
			mx *= norm;
			my *= norm;
			mz *= norm;

			// Reference direction of Earth's magnetic field
			hx = 2 * mx * (0.5f - q3q3 - q4q4) + 2 * my * (q2q3 - q1q4) + 2 * mz * (q2q4 + q1q3);
			hy = 2 * mx * (q2q3 + q1q4) + 2 * my * (0.5f - q2q2 - q4q4) + 2 * mz * (q3q4 - q1q2);
			bx = (float)System.Math.Sqrt((hx * hx) + (hy * hy));
			bz = 2 * mx * (q2q4 - q1q3) + 2 * my * (q3q4 + q1q2) + 2 * mz * (0.5f - q2q2 - q3q3);

			// Estimated direction of gravity and magnetic field
			vx = 2 * (q2q4 - q1q3);
			vy = 2 * (q1q2 + q3q4);
			vz = q1q1 - q2q2 - q3q3 + q4q4;
			wx = 2 * bx * (0.5f - q3q3 - q4q4) + 2 * bz * (q2q4 - q1q3);
			wy = 2 * bx * (q2q3 - q1q4) + 2 * bz * (q1q2 + q3q4);
			wz = 2 * bx * (q1q3 + q2q4) + 2 * bz * (0.5f - q2q2 - q3q3);

			// Error is cross product between estimated direction and measured direction of gravity
			ex = (ay * vz - az * vy) + (my * wz - mz * wy);
			ey = (az * vx - ax * vz) + (mz * wx - mx * wz);
			ez = (ax * vy - ay * vx) + (mx * wy - my * wx);

			// With Ki at zero the sum is held at zero, so raising Ki later starts without stale
			// error.
			if(Ki > 0f) {
				eInt[0] += ex;      // accumulate integral error
				eInt[1] += ey;
				eInt[2] += ez;
			} else {
				eInt[0] = 0.0f;     // prevent integral wind up
				eInt[1] = 0.0f;
				eInt[2] = 0.0f;
			}

			// Apply feedback terms
			gx = gx + Kp * ex + Ki * eInt[0];
			gy = gy + Kp * ey + Ki * eInt[1];
			gz = gz + Kp * ez + Ki * eInt[2];

			// Integrate rate of change of quaternion
			pa = q2;
			pb = q3;
			pc = q4;
			q1 = q1 + (-q2 * gx - q3 * gy - q4 * gz) * (0.5f * SamplePeriod);
			q2 = pa + (q1 * gx + pb * gz - pc * gy) * (0.5f * SamplePeriod);
			q3 = pb + (q1 * gy - pa * gz + pc * gx) * (0.5f * SamplePeriod);
			q4 = pc + (q1 * gz + pa * gy - pb * gx) * (0.5f * SamplePeriod);

			// Normalise quaternion
			norm = (float)System.Math.Sqrt(q1 * q1 + q2 * q2 + q3 * q3 + q4 * q4);
			norm = 1 / norm;
			Quaternion[0] = q1 * norm;
			Quaternion[1] = q2 * norm;
			Quaternion[2] = q3 * norm;
			Quaternion[3] = q4 * norm;
		} // update

		// IMU algorithm update
		public void Update(float gx, float gy, float gz, float ax, float ay, float az)
		{
			// Same step without the magnetometer, so rotation about the vertical gets no
			// correction from the accelerometer.
			float q1 = Quaternion[0], q2 = Quaternion[1], q3 = Quaternion[2], q4 = Quaternion[3];   // short name local variable for readability
			float norm;
			float vx, vy, vz;
			float ex, ey, ez;  //error terms
			float pa, pb, pc;

			// Normalise accelerometer measurement
			norm = (float)System.Math.Sqrt(ax * ax + ay * ay + az * az);
			if(norm == 0f) return; // handle NaN
			norm = 1 / norm;        // use reciprocal for division
			ax *= norm;
			ay *= norm;
			az *= norm;

			// Estimated direction of gravity and magnetic field
			vx = 2.0f * (q2 * q4 - q1 * q3);
			vy = 2.0f * (q1 * q2 + q3 * q4);
			vz = q1 * q1 - q2 * q2 - q3 * q3 + q4 * q4;

			// Error is cross product between estimated direction and measured direction of gravity
			ex = (ay * vz - az * vy);
			ey = (az * vx - ax * vz);
			ez = (ax * vy - ay * vx);
			if(Ki > 0f) {
				eInt[0] += ex;      // accumulate integral error
				eInt[1] += ey;
				eInt[2] += ez;
			} else {
				eInt[0] = 0.0f;     // prevent integral wind up
				eInt[1] = 0.0f;
				eInt[2] = 0.0f;
			}

			// Apply feedback terms
			gx = gx + Kp * ex + Ki * eInt[0];
			gy = gy + Kp * ey + Ki * eInt[1];
			gz = gz + Kp * ez + Ki * eInt[2];

			// Integrate rate of change of quaternion
			pa = q2;
			pb = q3;
			pc = q4;
			q1 = q1 + (-q2 * gx - q3 * gy - q4 * gz) * (0.5f * SamplePeriod);
			q2 = pa + (q1 * gx + pb * gz - pc * gy) * (0.5f * SamplePeriod);
			q3 = pb + (q1 * gy - pa * gz + pc * gx) * (0.5f * SamplePeriod);
			q4 = pc + (q1 * gz + pa * gy - pb * gx) * (0.5f * SamplePeriod);

			// Normalise quaternion
			norm = (float)System.Math.Sqrt(q1 * q1 + q2 * q2 + q3 * q3 + q4 * q4);
			norm = 1 / norm;
			Quaternion[0] = q1 * norm;
			Quaternion[1] = q2 * norm;
			Quaternion[2] = q3 * norm;
			Quaternion[3] = q4 * norm;
		}
	}
}
