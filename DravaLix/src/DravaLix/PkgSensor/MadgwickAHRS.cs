using System;

namespace DravaLix.PkgSensor {
	// Madgwick scheme corrects the integrated gyroscope rate with one gradient-descent step
	// towards the orientation in which the measured gravity direction fits the estimated one.
	public class MadgwickAHRS {
		public float SamplePeriod {
			get;
			set;
		}

		/// <summary>
		/// Gain of the gradient-descent correction; larger values follow the accelerometer faster
		/// and the gyroscope less.
		/// </summary>
		public float Beta {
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

		public MadgwickAHRS(float samplePeriod, float beta) {
			this.SamplePeriod = samplePeriod;
			this.Beta = beta;
			this.Quaternion = new float[] { 1f, 0f, 0f, 0f };
		}

		// Using x y and z for the accelerometer suggests acceleration has the same units as
		// gyroscope (which is being integrated).  This problem is treated in the algorithm
		// by normalising the accelerometer signal.

		/// <summary>
		/// One IMU fusion step without magnetometer. Gyro rates must be in radians per unit of
		/// SamplePeriod; the accelerometer is used only as a direction. A zero-length accelerometer
		/// vector returns before any state changes.
		/// </summary>
		public void Update(float gx, float gy, float gz, float ax, float ay, float az) {
			float q1 = Quaternion[0], q2 = Quaternion[1], q3 = Quaternion[2], q4 = Quaternion[3]; // short name local variable for readability
			float norm;
			float s1, s2, s3, s4;
			float qDot1, qDot2, qDot3, qDot4;

			// Auxiliary variables to avoid repeated arithmetic
			float _2q1 = 2f * q1;
			float _2q2 = 2f * q2;
			float _2q3 = 2f * q3;
			float _2q4 = 2f * q4;
			float _4q1 = 4f * q1;
			float _4q2 = 4f * q2;
			float _4q3 = 4f * q3;
			float _8q2 = 8f * q2;
			float _8q3 = 8f * q3;
			float q1q1 = q1 * q1;
			float q2q2 = q2 * q2;
			float q3q3 = q3 * q3;
			float q4q4 = q4 * q4;

			// Normalise accelerometer measurement
			norm = (float)System.Math.Sqrt(ax * ax + ay * ay + az * az);
			if(norm == 0f) return; // handle NaN
			norm = 1 / norm;
			ax *= norm;
			ay *= norm;
			az *= norm;

			// Gradient decent algorithm corrective step
			s1 = _4q1 * q3q3 + _2q3 * ax + _4q1 * q2q2 - _2q2 * ay;
			s2 = _4q2 * q4q4 - _2q4 * ax + 4f * q1q1 * q2 - _2q1 * ay - _4q2 + _8q2 * q2q2 + _8q2 * q3q3 + _4q2 * az;
			s3 = 4f * q1q1 * q3 + _2q1 * ax + _4q3 * q4q4 - _2q4 * ay - _4q3 + _8q3 * q2q2 + _8q3 * q3q3 + _4q3 * az;
			s4 = 4f * q2q2 * q4 - _2q2 * ax + 4f * q3q3 * q4 - _2q3 * ay;
			norm = (float)System.Math.Sqrt(s1 * s1 + s2 * s2 + s3 * s3 + s4 * s4);
			// At the fitting orientation the gradient is zero and only the gyroscope is integrated.
			if(norm > 0f) {
				norm = 1f / norm;
				s1 *= norm;
				s2 *= norm;
				s3 *= norm;
				s4 *= norm;
			}

			// Compute rate of change of quaternion
			qDot1 = 0.5f * (-q2 * gx - q3 * gy - q4 * gz) - Beta * s1;
			qDot2 = 0.5f * (q1 * gx + q3 * gz - q4 * gy) - Beta * s2;
			qDot3 = 0.5f * (q1 * gy - q2 * gz + q4 * gx) - Beta * s3;
			qDot4 = 0.5f * (q1 * gz + q2 * gy - q3 * gx) - Beta * s4;

			// Integrate to yield quaternion
			q1 += qDot1 * SamplePeriod;
			q2 += qDot2 * SamplePeriod;
			q3 += qDot3 * SamplePeriod;
			q4 += qDot4 * SamplePeriod;
			norm = 1f / (float)System.Math.Sqrt(q1 * q1 + q2 * q2 + q3 * q3 + q4 * q4);    // normalise quaternion
			Quaternion[0] = q1 * norm;
			Quaternion[1] = q2 * norm;
			Quaternion[2] = q3 * norm;
			Quaternion[3] = q4 * norm;
		}
	}
}
