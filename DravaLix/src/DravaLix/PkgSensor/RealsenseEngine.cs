using System;
using System.Runtime.InteropServices;

namespace DravaLix.PkgSensor
{
	/// <summary>
	/// Realsense engine.
	/// </summary>
	public sealed class RealsenseEngine : IDisposable
	{
		/// <summary>
		/// Created once when the type is first used. Its single native engine handle is shared by
		/// every detector and odometer handle.
		/// </summary>
		private static RealsenseEngine m_Instance = new RealsenseEngine();
		private RealsenseEngine()
		{
			pEngine = Engine_AllocateHandle();
		}

		private IntPtr pEngine = IntPtr.Zero;
		private bool disposedValue;

		#region Statics
		/// <summary>
		/// Gets the instance.
		/// </summary>
		/// <value>
		/// The instance.
		/// </value>
		public static RealsenseEngine Instance
		{
			get { return m_Instance; }
		}

		/// <summary>
		/// Allocate pointer to realsense engine
		/// </summary>
		/// <returns>Pointer to IntPtr</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr Engine_AllocateHandle();

		/// <summary>
		/// Deallocate pointer to realsense engine
		/// </summary>
		/// <param name="pHandle">The handle.</param>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void Engine_DeallocateHandle(IntPtr pHandle);
		#endregion
		#region (Non)Public
		/// <summary>
		/// Gets the handle.
		/// </summary>
		/// <value>
		/// The handle.
		/// </value>
		public IntPtr Handle
		{
			get { return pEngine; }
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing">if set to <c>true</c> [disposing].</param>
		private void Dispose(bool disposing)
		{
			// The flag prevents the native engine from being freed twice when both Dispose and the
			// finalizer run.
			if (!disposedValue)
			{
				Engine_DeallocateHandle(pEngine);
				disposedValue = true;
			}
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="RealsenseEngine"/> class.
		/// </summary>
		~RealsenseEngine()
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
			// Dispose already freed the handle, so the finalizer is suppressed to avoid a second
			// call.
			GC.SuppressFinalize(this);
		}
		#endregion
	}

}
