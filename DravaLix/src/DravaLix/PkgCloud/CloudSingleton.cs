/*
 * Keeps one shared hub that starts cloud cameras by id and passes their images on to subscribers.
 * Each change to an enable flag or a camera id calls UpdateCameras, which starts any camera now
 * needed, rewires the image handlers and stops cameras no longer used. The constructor hooks the
 * MQTT client onto the main environment and workarea events, so those images reach it once that
 * role is wired to a camera. Main images are copied into one reused stream per role, while preview
 * images go into a new stream that is disposed after the handlers return.
 */
using System.Collections.Generic;
using System.IO;

namespace DravaLix.PkgCloud {
    public class CloudSingleton {
        private static CloudSingleton instance;

        public event ImageAvailableEventHandler ImageEnvironmentReceived;
        public event ImageAvailableEventHandler ImageEnvironmentPreviewReceived;
        public event ImageAvailableEventHandler ImageWorkareaReceived;
        public event ImageAvailableEventHandler ImageWorkareaPreviewReceived;
        public event CloudEnabledEventHandler OnCloudEnabled;

        public delegate void CloudEnabledEventHandler(bool enabled);
        public delegate void ImageAvailableEventHandler(MemoryStream stream);

        public MqttClient Client { get; private set; }

        /// <summary>
        /// Keyed by camera id, so one id used in two roles gets a single CloudCamera with two
        /// handlers; for example, environment id 3 and environment preview id 3 share one camera.
        /// </summary>
        private readonly Dictionary<int, CloudCamera> cameras = new Dictionary<int, CloudCamera>();
        /// <summary>
        /// Reused for every image, so subscribers get the same stream object each time, and it is
        /// overwritten by the next image.
        /// </summary>
        private readonly MemoryStream streamCameraEnvironment = new MemoryStream();
        private readonly MemoryStream streamCameraWorkarea = new MemoryStream();

        private bool cameraEnvironmentEnabled;
        private bool cameraWorkareaEnabled;
        private bool mqttEnabled;
        /// <summary>
        /// An id of -1, or any negative id, means no camera: AddCamera, RemoveCamera and the
        /// subscribe steps all skip negative ids.
        /// </summary>
        private int cameraEnvironmentId = -1;
        private int cameraWorkareaId = -1;
        private int cameraEnvironmentPreviewId = -1;
        private int cameraWorkareaPreviewId = -1;

        private CloudSingleton() {
            Client = new MqttClient();
            ImageEnvironmentReceived += Client.OnImageEnvironmentAvailable;
            ImageWorkareaReceived += Client.OnImageWorkareaAvailable;
        }

        public static CloudSingleton Instance {
            get {
                // Created on first access; the constructor wires the client before any caller can
                // use the instance.
                if (instance == null) {
                    instance = new CloudSingleton();
                }
                return instance;
            }
        }

        public bool MqttEnabled {
            get => mqttEnabled;
            set {
                if (value != mqttEnabled) {
                    lock (this) {
                        // Turning this on only takes effect when credentials are set; with none, a
                        // request for true leaves the flag false, calls Client.Stop and raises
                        // OnCloudEnabled with false.
                        mqttEnabled = value && Client.AreCredentialsSet;
                        if (mqttEnabled)
                            Client.Start();
                        else
                            Client.Stop();
                    }
                    UpdateCameras();
                    OnCloudEnabledChanged(mqttEnabled);
                }
            }
        }

        public bool CameraEnvironmentEnabled {
            get => cameraEnvironmentEnabled;
            set {
                if (value != cameraEnvironmentEnabled) {
                    cameraEnvironmentEnabled = value;
                    UpdateCameras();
                }
            }
        }

        public bool CameraWorkareaEnabled {
            get => cameraWorkareaEnabled;
            set {
                if (value != cameraWorkareaEnabled) {
                    cameraWorkareaEnabled = value;
                    UpdateCameras();
                }
            }
        }

        public int CameraEnvironmentId {
            get => cameraEnvironmentId;
            set {
                if (value != cameraEnvironmentId) {
                    cameraEnvironmentId = value;
                    UpdateCameras();
                }
            }
        }

        public int CameraWorkareaId {
            get => cameraWorkareaId;
            set {
                if (value != cameraWorkareaId) {
                    cameraWorkareaId = value;
                    UpdateCameras();
                }
            }
        }

        public int CameraEnvironmentPreviewId {
            get => cameraEnvironmentPreviewId;
            set {
                if (value != cameraEnvironmentPreviewId) {
                    cameraEnvironmentPreviewId = value;
                    UpdateCameras();
                }
            }
        }

        public int CameraWorkareaPreviewId {
            get => cameraWorkareaPreviewId;
            set {
                if (value != cameraWorkareaPreviewId) {
                    cameraWorkareaPreviewId = value;
                    UpdateCameras();
                }
            }
        }

        public void RestartMqtt() {
            // Takes the same lock as the MqttEnabled setter, so a restart and an enable or disable
            // run one at a time and not interleaved.
            lock (this) {
                Client.Stop();
                if (MqttEnabled) {
                    Client.Start();
                }
            }
        }

        /// <summary>
        /// Each setter only acts when its value changes; once both roles are disabled and every id
        /// is -1, the next UpdateCameras keeps no ids and stops and removes every camera.
        /// </summary>
        public void Reset() {
            MqttEnabled = false;
            CameraEnvironmentEnabled = false;
            CameraWorkareaEnabled = false;
            CameraEnvironmentId = -1;
            CameraEnvironmentPreviewId = -1;
            CameraWorkareaId = -1;
            CameraWorkareaPreviewId = -1;
            Client.ResetConfiguration();
        }

        public void OnExit() {
            Reset();
        }

        public void ClearPreviewCameras() {
            // Writes the fields directly, bypassing the setters, so a single UpdateCameras pass
            // drops both preview roles.
            cameraEnvironmentPreviewId = -1;
            cameraWorkareaPreviewId = -1;
            UpdateCameras();
        }

        private void UpdateCameras() {
            lock (cameras) {
                // Starts as a copy of every current camera; ids still in use are taken out below,
                // so only the cameras to stop are left.
                var temp = new Dictionary<int, CloudCamera>(cameras);

                // Unsubscribe listeners 
                foreach (var camera in cameras.Values) {
                    camera.ImageReceived -= OnImageEnvironmentAvailable;
                    camera.ImageReceived -= OnImageEnvironmentPreviewAvailable;
                    camera.ImageReceived -= OnImageWorkareaAvailable;
                    camera.ImageReceived -= OnImageWorkareaPreviewAvailable;
                }

                // Create new cameras
                if (cameraEnvironmentEnabled) {
                    AddCamera(cameraEnvironmentId);
                }
                AddCamera(cameraEnvironmentPreviewId);
                if (cameraWorkareaEnabled) {
                    AddCamera(cameraWorkareaId);
                }
                AddCamera(cameraWorkareaPreviewId);

                // Subscribe listeners to cameras still in use
                if (cameraEnvironmentId >= 0 && cameraEnvironmentEnabled) {
                    temp.Remove(cameraEnvironmentId);
                    cameras[cameraEnvironmentId].ImageReceived += OnImageEnvironmentAvailable;
                }
                if (cameraEnvironmentPreviewId >= 0) {
                    temp.Remove(cameraEnvironmentPreviewId);
                    cameras[cameraEnvironmentPreviewId].ImageReceived += OnImageEnvironmentPreviewAvailable;
                }
                if (cameraWorkareaId >= 0 && cameraWorkareaEnabled) {
                    temp.Remove(cameraWorkareaId);
                    cameras[cameraWorkareaId].ImageReceived += OnImageWorkareaAvailable;
                }
                if (cameraWorkareaPreviewId >= 0) {
                    temp.Remove(cameraWorkareaPreviewId);
                    cameras[cameraWorkareaPreviewId].ImageReceived += OnImageWorkareaPreviewAvailable;
                }

                // Remove obsolete cameras
                foreach (var id in temp.Keys) {
                    RemoveCamera(id);
                }
            }
        }

        private void AddCamera(int cameraId) {
            if (cameraId >= 0 && !cameras.ContainsKey(cameraId)) {
                // The cast to uint keeps the value, because negative ids were rejected just above.
                var camera = new CloudCamera((uint)cameraId);
                cameras.Add(cameraId, camera);
                camera.Start();
            }
        }

        private void RemoveCamera(int cameraId) {
            if (cameraId >= 0 && cameras.ContainsKey(cameraId)) {
                // Stops the camera before dropping it from the map, so it is not left running
                // unreferenced.
                cameras[cameraId]?.Stop();
                cameras.Remove(cameraId);
            }
        }

        private void OnCloudEnabledChanged(bool state) {
            this.OnCloudEnabled?.Invoke(state);
        }

        // Signal eventhandler is duplicating image stream
        // in order to avoid the same image being wrote from different objects.
        private void OnImageEnvironmentAvailable(MemoryStream stream) {
            if (this.ImageEnvironmentReceived != null) {
                // The lock on the source stream covers the rewind and the copy, so other code that
                // locks the same stream cannot interleave with them.
                lock (stream) {
                    // SetLength(0) clears the previous image and also moves the position back to
                    // 0; without it, a 10 KB image followed by an 8 KB one would leave 2 KB of old
                    // bytes at the end.
                    this.streamCameraEnvironment.SetLength(0);
                    stream.Position = 0;
                    stream.CopyTo(this.streamCameraEnvironment);
                }
                // Raised outside the lock; after CopyTo the stream's position is at its end, so
                // handlers must rewind before reading.
                this.ImageEnvironmentReceived(this.streamCameraEnvironment);
            }
        }

        private void OnImageEnvironmentPreviewAvailable(MemoryStream stream) {
            if (this.ImageEnvironmentPreviewReceived != null) {
                // Each preview image gets its own stream, which is disposed when the handlers
                // return, so handlers must not keep a reference to it.
                using (var temp = new MemoryStream()) {
                    lock (stream) {
                        temp.SetLength(0);
                        stream.Position = 0;
                        stream.CopyTo(temp);
                    }
                    this.ImageEnvironmentPreviewReceived(temp);
                }
            }
        }

        private void OnImageWorkareaAvailable(MemoryStream stream) {
            // Works like the environment handler, but uses the workarea buffer, so the two main
            // roles never overwrite each other's images.
            if (this.ImageWorkareaReceived != null) {
                lock (stream) {
                    this.streamCameraWorkarea.SetLength(0);
                    stream.Position = 0;
                    stream.CopyTo(this.streamCameraWorkarea);
                }
                this.ImageWorkareaReceived(this.streamCameraWorkarea);
            }
        }

        private void OnImageWorkareaPreviewAvailable(MemoryStream stream) {
            // Works like the environment preview handler: a fresh stream that is disposed once
            // ImageWorkareaPreviewReceived returns.
            if (this.ImageWorkareaPreviewReceived != null) {
                using (var temp = new MemoryStream()) {
                    lock (stream) {
                        temp.SetLength(0);
                        stream.Position = 0;
                        stream.CopyTo(temp);
                    }
                    this.ImageWorkareaPreviewReceived(temp);
                }
            }
        }
    }
}
