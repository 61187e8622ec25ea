using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace DravaLix.PkgCloud
{
    /// <summary>
    /// One camera of the cloud link on top of fenneto.Camera: a JPEG picture every 500 ms from
    /// sensor id + 700. A watchdog restarts the camera when no picture came for 15 s and every 6
    /// hours, to keep the capture from freezing. Without the native camera library (or the device)
    /// the camera reports no picture and keeps trying at the stall interval; the link goes on.
    /// </summary>
    public class CloudCamera
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void ImageReceivedEventHandler(MemoryStream stream);

        /// <summary>
        /// Each picture comes in a newly allocated MemoryStream, so a subscriber may keep the stream
        /// it was given after the next picture arrives.
        /// </summary>
        public event ImageReceivedEventHandler ImageReceived;

        /// <summary>
        /// Added to the sensor id: the capture API of the native library (OpenCV's VideoCapture),
        /// 700 selects its DirectShow backend; sensor 0 opens as 700.
        /// </summary>
        private const uint OpenCVVideoBackend = 700;
        // camera update cycle in milliseconds
        private const uint cameraInterval = 500;
        // a running camera without a picture for this long is restarted
        private const uint cameraImageIntervalMax = 15; // seconds
        // restart cameras after this time period
        private const uint cameraRestartInterval = 21600; // seconds (6 hours)
        // watchdog cycle in milliseconds
        private const int watchdogInterval = 200;

        private readonly uint id;
        private readonly object cameraLock = new object();
        private fenneto.Camera camera;
        private DateTime lastImage;
        private DateTime started;
        private bool startFailedLogged;
        private bool threadRunning;
        private Thread watchdogThread;

        public CloudCamera(uint id)
        {
            this.id = id;
        }

        public void Start()
        {
            if (watchdogThread == null)
            {
                threadRunning = true;
                // Background thread, so a running camera does not keep the process alive.
                watchdogThread = new Thread(Watchdog) { Name = "CloudCamera" + id, IsBackground = true };
                watchdogThread.Start();
            }
        }

        public void Stop()
        {
            if (watchdogThread != null)
            {
                threadRunning = false;
                watchdogThread.Join();
                watchdogThread = null;
            }
            StopCamera();
        }

        /// <summary>
        /// Starts the camera when none runs; a camera without a picture for 15 s or running longer
        /// than 6 h is stopped, and the next pass starts it again.
        /// </summary>
        private void Watchdog()
        {
            while (threadRunning)
            {
                DateTime now = DateTime.Now;
                bool running;
                lock (cameraLock)
                {
                    running = camera != null || started != default(DateTime);
                }

                if (!running)
                {
                    StartCamera();
                }
                else if (now.Subtract(lastImage).TotalSeconds > cameraImageIntervalMax)
                {
                    if (camera != null)
                        log.InfoFormat("Cloud camera {0}: no image received within {1} s, restarting camera.", id, cameraImageIntervalMax);
                    StopCamera();
                }
                else if (now.Subtract(started).TotalSeconds > cameraRestartInterval)
                {
                    log.InfoFormat("Cloud camera {0}: restart interval of {1} s exceeded, restarting camera.", id, cameraRestartInterval);
                    StopCamera();
                }
                Thread.Sleep(watchdogInterval);
            }
        }

        private void StartCamera()
        {
            lock (cameraLock)
            {
                // Both timestamps are set to now, which gives a new camera the full 15 s before the
                // stall check and restarts its 6 hour timer; a camera that cannot be opened is
                // tried again after the stall interval.
                started = lastImage = DateTime.Now;
                try
                {
                    camera = new fenneto.Camera(id + OpenCVVideoBackend, cameraInterval, this, null, ReceiveStream, fenneto.CompressionType.JPEG, -1);
                    camera.Start();
                    startFailedLogged = false;
                    log.InfoFormat("Cloud camera {0} started.", id);
                }
                catch (Exception ex)
                {
                    // Also without the native camera library (DllNotFoundException): no pictures.
                    camera = null;
                    if (!startFailedLogged)
                        log.WarnFormat("Cloud camera {0} could not be started: {1}", id, ex.Message);
                    startFailedLogged = true;
                }
            }
        }

        private void StopCamera()
        {
            lock (cameraLock)
            {
                if (camera != null)
                {
                    log.InfoFormat("Stopping cloud camera {0}.", id);
                    try
                    {
                        camera.Stop();
                        camera.Dispose();
                    }
                    catch (Exception ex)
                    {
                        log.WarnFormat("Cloud camera {0}: error while stopping: {1}", id, ex.Message);
                    }
                    camera = null;
                    log.InfoFormat("Cloud camera {0} stopped.", id);
                }
                started = default(DateTime);
            }
        }

        /// <summary>
        /// Called by the camera for every compressed picture. The stream shares the camera's buffer,
        /// so it is copied into a new MemoryStream before it is handed on.
        /// </summary>
        private void ReceiveStream(object client, Stream imageStream)
        {
            lastImage = DateTime.Now;
            MemoryStream stream = new MemoryStream();
            imageStream.CopyTo(stream);
            ImageReceived?.Invoke(stream);
        }
    }
}
