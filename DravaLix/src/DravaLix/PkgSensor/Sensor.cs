using System;
using DataTypes;

namespace DravaLix.PkgSensor
{
	/// <summary>
	/// Abstract Class for Sensors
	/// </summary>
	public abstract class Sensor : IDisposable
	{
		private string m_SensorName;
		private bool disposedValue;

		/// <summary>
		/// Occurs when the Sensor requires refresh of the view.
		/// </summary>
		public event ChangedHandler RequiresRefresh;

		/// <summary>
		/// Draws the specified transform world to robot.
		/// </summary>
		/// <param name="transformWorldToRobot">The transform world to robot.</param>
		public abstract void Draw(Matrix44 transformWorldToRobot);

		/// <summary>
		/// Initializes a new instance of the <see cref="Sensor"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		protected Sensor(string name)
		{
			// Spaces become underscores, so "Front Cam" is stored as "Front_Cam". A null name
			// throws here.
			m_SensorName = name.Replace(' ', '_');
		}

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name
		{
			get
			{
				return m_SensorName;
			}
		}
		
		/// <summary>
		/// Gets a value indicating whether this instance is disposed.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
		/// </value>
		protected bool IsDisposed
		{
			get { return disposedValue; }
		}

		/// <summary>
		/// pass on the ChangeHandler
		/// </summary>
		protected void SignalRequiresRefresh()
		{
			// With no subscribers, nothing happens.
			if (RequiresRefresh != null)
			{
				RequiresRefresh();
			}
		}
		#region IDisposable Support
		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing">if set to <c>true</c> [disposing].</param>
		protected virtual void Dispose(bool disposing)
		{
			// The base only sets the flag. Derived classes release their own resources, and a
			// second call leaves the flag unchanged.
			if (!IsDisposed)
			{
				disposedValue = true;
			}
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="Sensor"/> class.
		/// </summary>
		~Sensor()
		{
			// Do not change this code. Put clean-up code in <see cref="Dispose(bool)" /> above.
			Dispose(false);
		}

		/// <summary>
		/// Disposes this instance.
		/// </summary>
		public void Dispose()
		{
			// Do not change this code. Put clean-up code in <see cref="Dispose(bool)" /> above.
			Dispose(true);
			// Dispose has already run, so the finalizer is suppressed.
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
