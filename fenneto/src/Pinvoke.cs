/*
 * Wraps a native camera through P/Invoke and delivers each grabbed frame to a client callback. The
 * constructor creates a weak GCHandle to this Camera and delegates only for the callbacks
 * supplied, then creates the native instance with them. Start and Stop are passed through to that
 * instance. The frame handlers find this Camera again through the handle and take a shared mutex,
 * so the reused bitmap and byte buffer are used by one handler at a time. Dispose destroys the
 * native instance before freeing the handle.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace fenneto
{
	/// <summary>
	/// The enum is passed to Camera_ctr cast to int, so these numeric values are what the native
	/// side receives.
	/// </summary>
	public enum CompressionType : int
	{
		PNG = 0,
		JPEG = 1,
	};

	/// <summary>
	/// The first argument is the client object given to the Camera constructor, passed back
	/// unchanged.
	/// </summary>
	public delegate void ReceiveImageCallback(object client, Bitmap image);
	public delegate void ReceiveStreamCallback(object client, Stream image);

	public class Camera : IDisposable
    {
		/// <summary>
		/// The mutex is created unowned and guards m_CapturedFrame and m_Buffer, which are reused
		/// from frame to frame.
		/// </summary>
		Mutex m_Mutex = new Mutex(false);
		IntPtr m_UnmanagedInstance;
		IntPtr m_GCHandle;
		Bitmap m_CapturedFrame = null;
		/// <summary>
		/// The buffer only grows: a 5000-byte frame followed by a 3000-byte one reuses the
		/// 5000-byte array.
		/// </summary>
		byte[] m_Buffer = new byte[0];
		ReceiveImageCallback m_ReceiveImageCallback;
		ReceiveStreamCallback m_ReceiveStreamCallback;
		/// <summary>
		/// These fields keep the delegates handed to native code reachable for the life of this
		/// Camera, so the garbage collector cannot collect them while their pointers are still held
		/// natively.
		/// </summary>
		PInvoke_Camera_OnFrameGrabbed_Raw m_PInvoke_Camera_OnFrameGrabbed_Raw;
		PInvoke_Camera_OnFrameGrabbed_Compressed m_PInvoke_Camera_OnFrameGrabbed_Compressed;
		object m_Client;

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate void PInvoke_Camera_OnFrameGrabbed_Raw(IntPtr clientData, uint width, uint height, IntPtr pBuffer, uint length);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate void PInvoke_Camera_OnFrameGrabbed_Compressed(IntPtr clientData, IntPtr pBuffer, uint length);

		/// <summary>
		/// Returns the native instance pointer that Camera_Start, Camera_Stop and Camera_dtr take.
		/// </summary>
		[DllImport("fenneto_imaging_pinvoke.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr Camera_ctr(UInt32 cameraIndex,
												UInt32 captureIntervalMilliseconds,
												IntPtr handle,
												[MarshalAs(UnmanagedType.FunctionPtr)] PInvoke_Camera_OnFrameGrabbed_Raw callback_raw,
												[MarshalAs(UnmanagedType.FunctionPtr)] PInvoke_Camera_OnFrameGrabbed_Compressed callback_compressed,
												int compressionType,
												int compressionQuality);
		[DllImport("fenneto_imaging_pinvoke.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern void Camera_dtr(IntPtr pInstance);
		[DllImport("fenneto_imaging_pinvoke.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern void Camera_Start(IntPtr pInstance);
		[DllImport("fenneto_imaging_pinvoke.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern void Camera_Stop(IntPtr pInstance);
		
		private void Callback_OnFrameGrabbed_Raw(IntPtr clientData, uint width, uint height, IntPtr pBuffer, uint length)
		{
			// clientData is the m_GCHandle passed to Camera_ctr: a GCHandle of the owning
			// Camera, read back to find it.
			Camera cameraInstance = (Camera)GCHandle.FromIntPtr(clientData).Target;
			// The handle is weak, so Target is null once the Camera has been collected, and the
			// frame is then dropped.
			cameraInstance?.OnFrameGrabbed_Raw(width, height, pBuffer, length);
		}
		private void Callback_OnFrameGrabbed_Compressed(IntPtr clientData, IntPtr pBuffer, uint length)
		{
			Camera cameraInstance = (Camera)GCHandle.FromIntPtr(clientData).Target;
			cameraInstance?.OnFrameGrabbed_Compressed(pBuffer, length);
		}
		/// <summary>
		/// The bytes are copied out of native memory before the callback runs. The stream is a view
		/// over m_Buffer limited to the first length bytes.
		/// </summary>
		private void OnFrameGrabbed_Compressed(IntPtr pBuffer, uint length)
		{
			m_Mutex.WaitOne();
			try
			{
				if (m_Buffer.Length < length)
				{
					m_Buffer = new byte[length];
				}
				Marshal.Copy(pBuffer, m_Buffer, 0, (int) length);
				m_ReceiveStreamCallback(m_Client, new MemoryStream(m_Buffer, 0, (int) length));
			}
			finally
			{
				m_Mutex.ReleaseMutex();    
			}
		}
		/// <summary>
		/// The bitmap is kept while the frame size stays the same. Rows are taken as packed 24-bit
		/// pixels, so a 640x480 frame has a stride of 1920 bytes.
		/// </summary>
		private void OnFrameGrabbed_Raw(uint width, uint height, IntPtr pBuffer, uint length)
		{
			m_Mutex.WaitOne();
			try
			{
				if (m_CapturedFrame != null)
				{
					// A change in size disposes the old bitmap, so a new one is built below.
					if (m_CapturedFrame.Width != width || m_CapturedFrame.Height != height)
					{
						m_CapturedFrame.Dispose();
						m_CapturedFrame = null;
					}
				}

				if (m_CapturedFrame == null)
				{
					// new frame allocated in unmanaged space - no need to delete
					m_CapturedFrame = new Bitmap((int) width, (int) height,
												 (int) (3 * width),
												 PixelFormat.Format24bppRgb,
												 pBuffer);
				}
				else
				{
					// Because of UserInputBuffer, the BitmapData describes the native buffer, and
					// UnlockBits writes those pixels into the existing bitmap.
					System.Drawing.Imaging.BitmapData bitmapData = new System.Drawing.Imaging.BitmapData();
					bitmapData.Height = (int) height;
					bitmapData.Width = (int) width;
					bitmapData.Stride = (int)(3 * width);
					bitmapData.Scan0 = pBuffer;

					System.Drawing.Imaging.BitmapData bitmapRetData;
					bitmapRetData = m_CapturedFrame.LockBits(new Rectangle(0, 0, m_CapturedFrame.Width, m_CapturedFrame.Height),
												ImageLockMode.WriteOnly | ImageLockMode.UserInputBuffer,
												System.Drawing.Imaging.PixelFormat.Format24bppRgb,
												bitmapData);
					m_CapturedFrame.UnlockBits(bitmapRetData);
				}

				// we must clone the image to ensure it does not get disposed when we move to the next step through the pipeline
				m_ReceiveImageCallback(m_Client, new Bitmap(m_CapturedFrame));    
			}
			finally
			{
				m_Mutex.ReleaseMutex();    
			}
		}

        /// <summary>
        /// Either callback may be null. Only non-null callbacks get a delegate, and null is passed
        /// natively for the other. compressionQuality, which defaults to -1, reaches the native
        /// side unchanged.
        /// </summary>
        public Camera(
			UInt32 cameraIndex,
			UInt32 captureIntervalMilliseconds,
			object client,
			ReceiveImageCallback receiveImageCallback,
			ReceiveStreamCallback receiveStreamCallback,
			CompressionType compressionType = CompressionType.JPEG,
			int compressionQuality = -1)
        {
			// A weak GCHandle of this Camera gives native code a fixed pointer to hand back on each
			// callback (a struct holding a class reference cannot be marshalled), without keeping
			// the Camera alive.
			m_GCHandle = GCHandle.ToIntPtr(GCHandle.Alloc(this, GCHandleType.Weak));

			m_Client = client;
			m_ReceiveImageCallback = receiveImageCallback;
			m_ReceiveStreamCallback = receiveStreamCallback;

			m_PInvoke_Camera_OnFrameGrabbed_Compressed = (m_ReceiveStreamCallback == null) ? null : new PInvoke_Camera_OnFrameGrabbed_Compressed(Callback_OnFrameGrabbed_Compressed);
			m_PInvoke_Camera_OnFrameGrabbed_Raw = (m_ReceiveImageCallback == null) ? null : new PInvoke_Camera_OnFrameGrabbed_Raw(Callback_OnFrameGrabbed_Raw);
			m_UnmanagedInstance = Camera_ctr(cameraIndex, captureIntervalMilliseconds, m_GCHandle, m_PInvoke_Camera_OnFrameGrabbed_Raw, m_PInvoke_Camera_OnFrameGrabbed_Compressed, (int) compressionType, compressionQuality);
        }
		public void Start()
		{
			Camera_Start(m_UnmanagedInstance);
		}
		public void Stop()
		{
			Camera_Stop(m_UnmanagedInstance);
		}

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// Unmanaged cleanup runs on both paths. Managed fields are only touched when disposing is
        /// true, because on the finalizer path they may already be finalized. disposedValue makes
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // The native instance was given m_GCHandle and the callback pointers, so it is
                // destroyed before that handle is freed; it runs on the finalizer path too because
                // both are unmanaged.
                // Without the native library (DllNotFoundException in the constructor) there is no
                // native instance to destroy.
                if (m_UnmanagedInstance != IntPtr.Zero)
                    Camera_dtr(m_UnmanagedInstance);
                GCHandle.FromIntPtr(m_GCHandle).Free();
				
                // The bitmap is managed, so it is disposed only on an explicit Dispose.
                if (disposing)
                {
					if (m_CapturedFrame != null)
					{
						m_CapturedFrame.Dispose();
					}
					m_Buffer = null;
                }

                disposedValue = true;
            }
        }

        ~Camera()
        {
           Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is skipped because the native instance and the handle have already been
            // released.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
