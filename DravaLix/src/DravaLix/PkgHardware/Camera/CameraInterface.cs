/*
 * Abstract base for camera drivers. It holds name, description and the active, paused and remote
 * flags, whose setters raise CameraChanged, plus three narrower events that each also raise
 * CameraChanged. It stores results pushed in from a remote controller and declares the members
 * every driver implements: start and stop, target retrieval, status, XML writing and cloning.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Xml;
using DataTypes;
using log4net;

namespace DravaLix.PkgHardware.Camera
{
    public abstract class CameraInterface : ICloneable
    {      
        public enum Status
        {
            /// <summary>
            /// INACTIVE is pinned to 0 and the others follow in order.
            /// </summary>
            INACTIVE = 0,
            NOTCONNECTED,
            CONNECTED,
            ERROR,
            UNKNOWN,
        }

        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public abstract string Type { get; }
        public abstract string TypeUI { get; }        

        private string _name = "";
        private string _description = "";     
        private bool _active = false;
        private bool _paused = false;
        private bool _remote = false;
        /// <summary>
        /// Public flag that drivers set when new result values exist; CRILastSent starts at the
        /// construction time.
        /// </summary>
        public bool CRINewValuesAvailable = false;
        public DateTime CRILastSent = DateTime.Now;

        public delegate void CameraChangeEvent(CameraInterface Camera);
        public event CameraChangeEvent CameraChanged;

        /// <summary>
        /// Every property setter and the narrower Invoke methods route through here; with no
        /// subscribers nothing happens.
        /// </summary>
        protected void InvokeCameraChanged()
        {
            CameraChanged?.Invoke(this);
        }

        /// <summary>Settings of the camera changed (also raises CameraChanged).</summary>
        public event CameraChangeEvent ConfigurationChanged;
        /// <summary>Connection or run state of the camera changed (also raises CameraChanged).</summary>
        public event CameraChangeEvent StatusChanged;
        /// <summary>A new object result is available (also raises CameraChanged).</summary>
        public event CameraChangeEvent ObjectInfoChanged;

        protected void InvokeConfigurationChanged()
        {
            ConfigurationChanged?.Invoke(this);
            InvokeCameraChanged();
        }

        protected void InvokeStatusChanged()
        {
            StatusChanged?.Invoke(this);
            InvokeCameraChanged();
        }

        protected void InvokeObjectInfoChanged()
        {
            ObjectInfoChanged?.Invoke(this);
            InvokeCameraChanged();
        }

        /// <summary>
        /// Each setter raises CameraChanged even when the value does not change.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set {
                _name = value;
                InvokeCameraChanged();
            }
        }
        public string Description
        {
            get { return _description; }
            set {
                _description = value;
                InvokeCameraChanged();
            }
        }
        public bool Active
        {
            get { return _active; }
            set
            {
                _active = value;
                InvokeCameraChanged();
            }
        }
        public bool Paused
        {
            get { return _paused; }
            set
            {
                _paused = value;
                InvokeCameraChanged();
            }
        }
        public bool Remote
        {
            get { return _remote; }
            set
            {
                _remote = value;
                InvokeCameraChanged();
            }
        }

        /// <summary>
        /// True for a camera of the remote controller.
        /// </summary>
        public bool IsRemote
        {
            get { return Remote; }
        }

        private bool _imageEnabled = false;
        /// <summary>
        /// Whether the driver provides Image.
        /// </summary>
        public bool ImageEnabled
        {
            get { return _imageEnabled; }
            set
            {
                // Unlike the other setters, this one raises ConfigurationChanged before
                // CameraChanged.
                _imageEnabled = value;
                InvokeConfigurationChanged();
            }
        }

        /// <summary>
        /// Latest camera image, null when there is none.
        /// </summary>
        public Bitmap Image { get; protected set; }

        /// <summary>
        /// Until SetRemoteResults is called, remote data means model class -1 and status ERROR.
        /// </summary>
        protected Vector3 RemotePos = new Vector3();
        protected Vector3 RemoteOri = new Vector3();
        protected int RemoteModelClass = -1;
        protected Status RemoteStatus = Status.ERROR;
     
        public CameraInterface(string Name)
        {
            // Assigned through the property, which also raises CameraChanged, although no handler
            // can be attached this early.
            this.Name = Name;
        }

        public CameraInterface()
        {

        }

        public override bool Equals(object obj)
        {
            CameraInterface data = obj as CameraInterface;
            if (data != null)
            {
                // Only type, name and the active flag are compared; subclasses add their own
                // fields on top.
                return data.Type == Type && data.Name == Name && data.Active == Active;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }       
        public abstract void Start();
        public abstract void Stop();

        /// <summary>
        /// Parameters are passed by ref so implementations can overwrite the caller's position,
        /// orientation and model class.
        /// </summary>
        public abstract int GetTargetPos(ref Vector3 pos, ref Vector3 oriEuler, ref int modelClass);
   
        public abstract Status GetStatusCRI();
        public abstract string GetStatusUI();

        public abstract void Write(XmlWriter writer);

        public void SetRemoteResults(Vector3 pos, Vector3 ori, int modelClass, CameraInterface.Status status)
        {
            // The values are stored before Remote is set, so the CameraChanged raised by that
            // setter already sees them; nothing here sets Remote back to false.
            RemotePos = pos;
            RemoteOri = ori;
            RemoteModelClass = modelClass;
            RemoteStatus = status;
            Remote = true;
        }

        public abstract object Clone();
    }
}
