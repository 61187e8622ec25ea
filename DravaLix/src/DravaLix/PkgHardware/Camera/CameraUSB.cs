using System;
using System.Xml;
using System.IO.Compression;
using System.Drawing.Imaging;

using DataTypes;

namespace DravaLix.PkgHardware.Camera
{
    /// <summary>
    /// Placeholder USB camera. It never starts, always reports INACTIVE and never supplies a
    /// target.
    /// </summary>
    public class CameraUSB : CameraInterface
    {
        private string logPrefix;

        #region Public properties and methods

        /** Constant used for type field in Camera nodes in config file. */
        public const string CameraType = "USB";
        /** Type of camera in user interface. */
        public static readonly string CameraTypeName = App.LoadString("CameraUSBTypeName");


        /** Serving machine device number. */
        public int DeviceNum;

        /** @param cameraNode Node in config file with camera settings. */
        public CameraUSB(XmlNode cameraNode)
        {
            logPrefix = App.LoadString("CameraIFMO2DPrefix") + " ";

            ReadConfigFile(cameraNode);
            // Unlike the name constructor, this one does not subscribe MakeLogPrefix, so a later
            // rename keeps the old prefix.
            MakeLogPrefix();
        }

        /**
         * Constructor for use with the Menage Camera dialog. Creates camera object to be added to
         * the list of cameras.
         * @param name Name of camera.
         */
        public CameraUSB(string name) : base(name)
        {
            Name = name;
            MakeLogPrefix();
            ConfigurationChanged += MakeLogPrefix;
        }

        void MakeLogPrefix(CameraInterface camera = null)
        {
            logPrefix = App.LoadString("CameraIFMO2DNamedPrefix", Name) + " ";
        }

        /** Type of machine. Will always return CameraType. */
        public override string Type { get { return CameraType; } }

        /** Type of machine in user interface. Will always return CameraTypeName. */
        public override string TypeUI { get { return CameraTypeName; } }


        /** Override Equals() to implement comparison operator. */
        public override bool Equals(object obj)
        {
            if (obj is CameraUSB other)
            {
                if (!base.Equals(other))
                    return false;

                return other.DeviceNum == DeviceNum;
            }
            else
                return false;
        }

        /** Override GetHashCode() so that the compiler stops complaining. */
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /** Start serving machines. */
        public override void Start()
        {
        }

        /** Stop serving machines. */
        public override void Stop()
        {
        }

        /** Get status of camera. */
        public override CameraInterface.Status GetStatusCRI()
        {
            return CameraInterface.Status.INACTIVE;
        }

        /**
         * This function returns the human readable status of camera.
         * @return Returns a human readable string describing current status of machine.
         */
        public override string GetStatusUI()
        {
            if (IsRemote)
            {
                switch (RemoteStatus)
                {
                    case CameraInterface.Status.INACTIVE:
                        return App.LoadString("CameraIFMO2D_StatusRemoteNotActive");
                    case CameraInterface.Status.NOTCONNECTED:
                        return App.LoadString("CameraIFMO2D_StatusRemoteNotConnected");
                    case CameraInterface.Status.ERROR:
                        return App.LoadString("CameraIFMO2D_StatusRemoteError");
                    case CameraInterface.Status.CONNECTED:
                        return App.LoadString("CameraUSB_StatusRemoteConnected");
                    case CameraInterface.Status.UNKNOWN:
                    default:
                        return App.LoadString("CameraIFMO2D_StatusRemoteUnknown");
                }
            }

            // Any local state reports not active, matching GetStatusCRI.
            return App.LoadString("CameraIFMO2D_StatusNotActive");
        }

        /** Read machine specific settings in Camera node in config file. */
        private void ReadConfigFile(XmlNode cameraNode)
        {
            if (cameraNode.Attributes["Name"] is XmlAttribute attrName)
                Name = attrName.Value;

            if (cameraNode.Attributes["Description"] is XmlAttribute attrDescription)
                Description = attrDescription.Value;

            if (cameraNode.Attributes["Active"] is XmlAttribute attrActive)
                Active = bool.Parse(attrActive.Value);

            if (cameraNode.Attributes["ImageEnabled"] is XmlAttribute attrImageEnabled)
                ImageEnabled = bool.Parse(attrImageEnabled.Value);

            if (cameraNode.Attributes["DeviceNum"] is XmlAttribute attrDeviceNum)
                DeviceNum = int.Parse(attrDeviceNum.Value);
        }

        /**
         * Write machine to specified XML writer in config file format.
         * @param writer Where to store data.
         */
        public override void Write(XmlWriter writer)
        {
            writer.WriteStartElement("HwCamera");

            writer.WriteAttributeString("Type", CameraType);
            writer.WriteAttributeString("Name", Name);
            writer.WriteAttributeString("Active", Active.ToString());
            writer.WriteAttributeString("ImageEnabled", ImageEnabled.ToString());
            writer.WriteAttributeString("Description", Description);
            writer.WriteAttributeString("DeviceNum", DeviceNum.ToString());

            writer.WriteEndElement();
        }

        /** Make a copy of a camera. */
        public override object Clone()
        {
            return new CameraUSB(Name)
            {
                Description = Description,
                Active = Active,
                ImageEnabled = ImageEnabled,
                Paused = Paused,
                DeviceNum = DeviceNum
            };
        }
        #endregion

        #region Private methods

        public override int GetTargetPos(ref Vector3 pos, ref Vector3 oriEuler, ref int modelClass)
        {
            pos = new Vector3();
            oriEuler = new Vector3();
            modelClass = -1;
            // A return of 0 with modelClass -1 means no target is available.
            return 0;
        }
        #endregion
    }
}
