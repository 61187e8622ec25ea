/*
 * A process-wide singleton that owns the MQTT client and two cameras, environment and work area. A
 * background thread polls every 200 ms and decides for each camera whether it should run. That
 * depends on MqttEnabled, its enabled flag, how recently it delivered a frame and how long it has
 * been running. The thread then starts or stops the camera. Camera callbacks copy each frame into
 * a new MemoryStream and raise events that the constructor wires to the MQTT client's image
 * handlers. Starting and stopping the client is serialized by a mutex. OnExit ends the polling
 * loop.
 */
using DravaLix;
using log4net;
using System;
using System.IO;
using System.Net.Cache;
using System.Reflection;
using System.Threading;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace fenneto
{
    /******************************************************
       --- Singleton Class used as Central Interface ---
     * It provides following services to the program:
     * - MQTT Client (IoT Connection to Cloud Server)
    */
    class CloudSingleton
    {
        public delegate void ImageAvailableEventHandler(MemoryStream stream);
        public delegate void CloudEnabledEventHandler(bool enabled);
        public delegate void CameraEnabledEventHandler(bool enabled);
        /// <summary>
        /// Raised with a freshly allocated stream for every frame. The constructor subscribes the
        /// MQTT client's handlers, which store the latest frame for publishing.
        /// </summary>
        public event ImageAvailableEventHandler ImageEnvironmentReceived;
        public event ImageAvailableEventHandler ImageWorkareaReceived;
        public event CloudEnabledEventHandler OnCloudEnabled;
        public event CloudEnabledEventHandler OnCameraEnvironmentEnabled;
        public event CloudEnabledEventHandler OnCameraWorkareaEnabled;

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        // singleton instance:
        private static CloudSingleton instance = null;
        /// <summary>
        /// Created once in the constructor and exposed so callers can set credentials and names.
        /// </summary>
        public MqttClient mqttClient { get; private set; }
        /// <summary>
        /// Backing field for MqttEnabled. It is assigned only after the setter has started or
        /// stopped the client.
        /// </summary>
        private bool _mqttEnabled;
        // Camera:
        private Camera cameraEnvironment;
        private Camera cameraWorkarea;
        /// <summary>
        /// Added to a camera id to form the device index passed to Camera, for example id 1 gives
        /// 701.
        /// </summary>
        private static uint OpenCVVideoBackend = 700; // Video4Linux2 = 200; FFmpeg = 1900; AnyVideoCaptureBackend=0;  OpenCV only supports v4l interface, see OpenCV Documentation at https://docs.opencv.org/4.2.0/d4/d15/group__videoio__flags__base.html
        /// <summary>
        /// Replaced by a new stream on each received frame rather than reused.
        /// </summary>
        private MemoryStream StreamEnvironment = new MemoryStream();
        private MemoryStream StreamWorkarea = new MemoryStream();
        /// <summary>
        /// Requested state set by callers. The updater clears it when both cameras ask for the same
        /// sensor.
        /// </summary>
        public bool CameraEnvironmentEnabled;
        public bool CameraWorkareaEnabled;
        /// <summary>
        /// The updater's own record of whether it has started this camera. It is set before the
        /// start call and cleared before the stop call.
        /// </summary>
        private bool cameraEnvironmentRunning = false;
        private bool cameraWorkareaRunning = false;
        // Image sensor id: 0=/dev/video0, 6=/dev/video6, 10=/dev/video10
        public uint CameraEnvironmentId = 0;
        public uint CameraWorkareaId = 1;
        /// <summary>
        /// The id the camera was last started with. When the requested id differs, the updater
        /// stops the camera, and the next pass restarts it with the new id.
        /// </summary>
        private uint cameraEnvironmentIdActual = 0;
        private uint cameraWorkareaIdActual = 1;
        // cmaera update cycle in milliseconds
        const uint cameraInterval = 500;
        // update cycle:
        const uint cameraImageIntervalMax = 15; // seconds
        /// <summary>
        /// Static because the static frame callbacks update them. They start at the default
        /// DateTime value and are refreshed on each camera start.
        /// </summary>
        private static DateTime CameraEnvironmentLastImage = new DateTime();
        private static DateTime CameraWorkareaLastImage = new DateTime();
        // restart cameras after this time period
        const uint cameraRestartInverval = 21600; // seconds (6 hours)
        /// <summary>
        /// When a camera has run longer than cameraRestartInverval, the updater stops it and starts
        /// it again on the following pass.
        /// </summary>
        private static DateTime CameraEnvironmentStarted = new DateTime();
        private static DateTime CameraWorkareaStarted = new DateTime();
        // Security:
        private Mutex MutexMqtt = new Mutex(false, Guid.NewGuid().ToString());
        // thread
        private bool ThreadRunning = true;
        private Thread UpdaterThread;

        /// <summary>
        /// The first Instance access therefore also spawns the updater thread.
        /// </summary>
        private CloudSingleton()
        {
            // some singletons, if needed
            mqttClient = new MqttClient();
            // Frames flow from the camera callback, to this event, to the MqttClient field that
            // its updater thread publishes.
            this.ImageEnvironmentReceived += mqttClient.OnImageEnvironmentAvailable;
            this.ImageWorkareaReceived += mqttClient.OnImageWorkareaAvailable;
            UpdaterThread = new Thread(Updater);
            UpdaterThread.Start();
        }

        // Singleton is accessed by static method only
        public static CloudSingleton Instance
        {
            get
            {
                if (instance == null)
                    instance = new CloudSingleton();

                return instance;
            }
        }

        public bool MqttEnabled
        {
            get { return _mqttEnabled; }
            set
            {
                // Only a real transition starts or stops the client. Assigning the current value
                // again changes nothing.
                if (value == true && _mqttEnabled == false)
                {
                    MutexMqtt.WaitOne();
                    mqttClient.Start();
                    OnCloudEnabledChanged(true);
                    MutexMqtt.ReleaseMutex();
                }
                else if (value == false && _mqttEnabled == true)
                {
                    MutexMqtt.WaitOne();
                    mqttClient.Stop();
                    OnCloudEnabledChanged(false);
                    MutexMqtt.ReleaseMutex();
                }
                _mqttEnabled = value;
            }
        }

        private void Updater()
        {
            while (ThreadRunning)
            {
                // Both health checks in this pass use one timestamp.
                DateTime now = DateTime.Now;
                // Camera Health Check
                bool cameraEnvironmentStopped;
                // A running camera counts as stalled when its last frame is older than
                // cameraImageIntervalMax. For example, a last frame 16 s ago gives true.
                if (cameraEnvironmentRunning == true)
                    cameraEnvironmentStopped = now.Subtract(CameraEnvironmentLastImage).TotalSeconds > cameraImageIntervalMax;
                else
                    cameraEnvironmentStopped = false;
                bool cameraEnvironmentSupendLoop;
                if (cameraEnvironmentRunning == true)
                    cameraEnvironmentSupendLoop = now.Subtract(CameraEnvironmentStarted).TotalSeconds > cameraRestartInverval;
                else
                    cameraEnvironmentSupendLoop = false;
                // Any failed condition forces a stop. Because cameraEnvironmentRunning is then
                // false, the next pass finds no stall and no overrun and starts the camera again.
                // This is how stalled or long-running cameras get restarted.
                bool cameraEnvironmentOk = (MqttEnabled && CameraEnvironmentEnabled && !cameraEnvironmentSupendLoop && !cameraEnvironmentStopped);

                if (cameraEnvironmentStopped)
                    log.InfoFormat(App.LoadString("CloudSingleton_NoImageReceived", cameraImageIntervalMax.ToString()));
                if (cameraEnvironmentSupendLoop)
                    log.InfoFormat(App.LoadString("CloudSingleton_ExceededRestartInterval", cameraRestartInverval.ToString()));
                // Restart camera to prevent freezing:
                if (cameraEnvironmentOk && !cameraEnvironmentRunning)
                {
                    // check if sharing the same camera sensor is set:
                    if (CameraEnvironmentId != CameraWorkareaId || !CameraWorkareaEnabled)
                    {
                        // Starts only if the two cameras use different sensor ids or the work area
                        // camera is disabled.
                        cameraEnvironmentRunning = true;
                        cameraEnvironmentIdActual = CameraEnvironmentId;
                        StartCamera1();
                    }
                    else
                    {
                        // Example: both cameras are enabled with the same id and neither is
                        // running. This branch disables the environment camera first, so the work
                        // area check below sees it disabled and starts. The flag stays false until
                        // a caller re-enables it.
                        cameraEnvironmentRunning = CameraEnvironmentEnabled = false;
                        log.Warn(App.LoadString("CloudSingleton_DeviceConflict"));
                    }
                }
                else if ((!cameraEnvironmentOk && cameraEnvironmentRunning) || (cameraEnvironmentOk && CameraEnvironmentId != cameraEnvironmentIdActual))
                {
                    // Stops when the camera should no longer run or its requested id changed.
                    // Recording the new id here lets the next pass start it with that id.
                    cameraEnvironmentRunning = false;
                    cameraEnvironmentIdActual = CameraEnvironmentId;
                    StopCamera1();
                }

                // Camera Health Check
                bool cameraWorkareaStopped;
                // The same stall check as for the environment camera, using the work area
                // timestamps.
                if (cameraWorkareaRunning == true)
                    cameraWorkareaStopped = now.Subtract(CameraWorkareaLastImage).TotalSeconds > cameraImageIntervalMax;
                else
                    cameraWorkareaStopped = false;
                bool cameraWorkareaSuspendLoop;
                if (cameraWorkareaRunning == true)
                    cameraWorkareaSuspendLoop = now.Subtract(CameraWorkareaStarted).TotalSeconds > cameraRestartInverval;
                else
                    cameraWorkareaSuspendLoop = false;

                // Needs the cloud enabled, this camera enabled, and no stall or overrun.
                bool cameraWorkareaOk = (MqttEnabled && CameraWorkareaEnabled && !cameraWorkareaSuspendLoop && !cameraWorkareaStopped);

                if (cameraWorkareaStopped)
                    log.InfoFormat(App.LoadString("CloudSingleton_NoImageReceived2", cameraImageIntervalMax.ToString()));
                if (cameraWorkareaSuspendLoop)
                    log.InfoFormat(App.LoadString("CloudSingleton_ExceededRestartInterval2", cameraRestartInverval.ToString()));
                // Restart camera to prevent freezing:
                if (cameraWorkareaOk && !cameraWorkareaRunning)
                {
                    // check if sharing the same camera sensor is set:
                    if (CameraEnvironmentId != CameraWorkareaId || !CameraEnvironmentEnabled)
                    {
                        // Mirrors the environment case. A running environment camera on the same
                        // id keeps this camera from starting.
                        cameraWorkareaRunning = true;
                        cameraWorkareaIdActual = CameraWorkareaId;
                        StartCamera2();
                    }
                    else
                    {
                        // Clearing the enabled flag stops further start attempts until a caller
                        // enables the camera again.
                        cameraWorkareaRunning = CameraWorkareaEnabled = false;
                        log.Warn(App.LoadString("CloudSingleton_DeviceConflict2"));
                    }
                }
                else if ((!cameraWorkareaOk && cameraWorkareaRunning) || (cameraWorkareaOk && CameraWorkareaId != cameraWorkareaIdActual))
                {
                    // Stops on a lost run condition or a changed id. The next pass restarts the
                    // camera with CameraWorkareaId.
                    cameraWorkareaRunning = false;
                    cameraWorkareaIdActual = CameraWorkareaId;
                    StopCamera2();
                }
                // This sleep sets the polling period for both cameras.
                Thread.Sleep(200);
            }
            // Reached once OnExit has cleared ThreadRunning.
            log.Info(App.LoadString("CloudSingleton_ThreadStopped"));
        }

        public void Reset()
        {
            // Goes through the setter, so a running client is stopped and OnCloudEnabled is
            // raised.
            MqttEnabled = false;
            // The updater stops both cameras on its next pass, because their Ok conditions are now
            // false.
            CameraEnvironmentEnabled = false;
            CameraWorkareaEnabled = false;
            CameraEnvironmentId = 0;
            CameraWorkareaId = 0;
            // Empty strings pass Connect's null checks but fail its length check, so a later Start
            // logs "not configured" instead of connecting.
            mqttClient.userId = "";
            mqttClient.password = "";
            mqttClient.clientId = "";
            mqttClient.robotName = "";
            mqttClient.robotOwner = "";
        }

        public void OnExit()
        {
            // Reset runs first so the client is stopped. The updater thread is not joined and
            // exits at its next loop check.
            Reset();
            ThreadRunning = false;
        }

        public void RestartMqtt()
        {
            // Stop joins the client thread, which disconnects. Start creates a new thread, which
            // connects again.
            MutexMqtt.WaitOne();
            if (MqttEnabled)
            {
                mqttClient.Stop();
                mqttClient.Start();
            }
            MutexMqtt.ReleaseMutex();
        }

        void StartCamera1()
        {
            if (CameraEnvironmentEnabled == true)
            {
                // A new Camera is created on every start and delivers frames to
                // ReceiveStreamEnvironment.
                cameraEnvironment = new Camera(CameraEnvironmentId + OpenCVVideoBackend, cameraInterval, this, null, ReceiveStreamEnvironment, CompressionType.JPEG, -1);
                cameraEnvironment.Start();
                log.InfoFormat(App.LoadString("CloudSingleton_CameraStarted", CameraEnvironmentId.ToString()));
                // Resetting both timestamps gives the new camera a full stall window and a full
                // restart interval.
                CameraEnvironmentStarted = CameraEnvironmentLastImage = DateTime.Now;
                OnCameraEnvironmentEnabledChanged(true);
            }
            else
                log.Info(App.LoadString("CloudSingleton_CameraNotUsed"));
        }

        void StartCamera2()
        {
            if (CameraWorkareaEnabled == true)
            {
                cameraWorkarea = new Camera(CameraWorkareaId + OpenCVVideoBackend, cameraInterval, this, null, ReceiveStreamWorkarea, CompressionType.JPEG, -1);
                cameraWorkarea.Start();
                log.InfoFormat(App.LoadString("CloudSingleton_CameraStarted2", CameraWorkareaId.ToString()));

                CameraWorkareaStarted = CameraWorkareaLastImage = DateTime.Now;
                OnCameraWorkareaEnabledChanged(true);
            }
            else
                log.Info(App.LoadString("CloudSingleton_CameraNotUsed2"));
        }

        void StopCamera1()
        {
            // The null check makes repeated stops harmless. Dropping the reference makes the next
            // start build a new Camera.
            if (cameraEnvironment != null)
            {
                log.Info(App.LoadString("CloudSingleton_CameraStopping"));
                cameraEnvironment.Stop();
                cameraEnvironment = null;
                log.Info(App.LoadString("CloudSingleton_CameraStopped"));
                OnCameraEnvironmentEnabledChanged(false);
            }
        }

        void StopCamera2()
        {
            if (cameraWorkarea != null)
            {
                log.Info(App.LoadString("CloudSingleton_CameraStopping2"));
                // Same stop sequence as StopCamera1, for the work area camera.
                cameraWorkarea.Stop();
                cameraWorkarea = null;
                log.Info(App.LoadString("CloudSingleton_CameraStopped2"));
                OnCameraWorkareaEnabledChanged(false);
            }
        }

        /******************************************************
        --- Private Methods ---
        */
        static void ReceiveStreamEnvironment(object client, Stream imageStream)
        {
            // Static because it is passed to Camera as a callback, so it reaches state through
            // Instance. This timestamp is what the stall check reads.
            CameraEnvironmentLastImage = DateTime.Now;
            // A new stream per frame means the MQTT client keeps any stream it already holds,
            // instead of seeing it overwritten.
            Instance.StreamEnvironment = new MemoryStream();
            imageStream.CopyTo(Instance.StreamEnvironment);
            Instance.OnImageEnvironmentAvailable();
        }

        static void ReceiveStreamWorkarea(object client, Stream imageStream)
        {
            // Same path as the environment callback, feeding the work area stall check and event.
            CameraWorkareaLastImage = DateTime.Now;
            Instance.StreamWorkarea = new MemoryStream();
            imageStream.CopyTo(Instance.StreamWorkarea);
            Instance.OnImageWorkareaAvailable();
        }

        private void OnImageEnvironmentAvailable()
        {
            // The stream's position is left at its end after CopyTo. The consumer reads it with
            // ToArray, which does not depend on position.
            ImageEnvironmentReceived?.Invoke(StreamEnvironment);
        }

        private void OnImageWorkareaAvailable()
        {
            ImageWorkareaReceived?.Invoke(StreamWorkarea);
        }

        private void OnCloudEnabledChanged(bool enabled)
        {
            OnCloudEnabled?.Invoke(enabled);
        }

        private void OnCameraEnvironmentEnabledChanged(bool enabled)
        {
            OnCameraEnvironmentEnabled?.Invoke(enabled);
        }

        private void OnCameraWorkareaEnabledChanged(bool enabled)
        {
            OnCameraWorkareaEnabled?.Invoke(enabled);
        }
    }
}
