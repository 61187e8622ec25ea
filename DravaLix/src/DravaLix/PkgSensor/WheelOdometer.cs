using DataTypes;
using Kinematic;

namespace DravaLix.PkgSensor
{
	/// <summary>
	/// Class for wheel odometry
	/// </summary>
	public sealed class WheelOdometer : Odometer
	{
		private PlatformKinematic m_Platform;

		/// <summary>
		/// Initializes a new instance of the <see cref="WheelOdometer"/> class.
		/// </summary>
		/// <param name="platform">The platform.</param>
		/// <param name="name">The name.</param>
		/// <param name="trailResolution">The trail resolution.</param>
		/// <param name="trailMaxLength">Maximum length of the trail.</param>
		/// <param name="trailRed">The trail red.</param>
		/// <param name="trailGreen">The trail green.</param>
		/// <param name="trailBlue">The trail blue.</param>
		public WheelOdometer(PlatformKinematic platform, string name, float trailResolution, float trailMaxLength, float trailRed, float trailGreen, float trailBlue) :
			base(name, trailResolution, trailMaxLength, trailRed, trailGreen, trailBlue)
		{
			m_Platform = platform;
			// No position is set until the platform first raises LastPositionChanged. After that,
			// every change is copied in as the world-to-platform transform.
			m_Platform.LastPositionChanged += new ChangedHandler(OnPlatform_LastPositionChanged);
		}

		private void OnPlatform_LastPositionChanged()
		{
			SetPosition(m_Platform.TransformWorldToPlatform);
		}

		/// <inheritdoc/>
		public override Matrix44 TransformRobotToSensor
		{
			get
			{
				// Both transforms are read from the platform on each access, so they follow later
				// changes to the platform instead of a value taken at construction.
				return m_Platform.TransformRobotToPlatform;
			}
		}

		/// <inheritdoc/>
		public override Matrix44 TransformSensorToRobot
		{
			get
			{
				return m_Platform.TransformPlatformToRobot;
			}
		}
	}
}
