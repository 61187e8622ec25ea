/*
 * Keeps one shared registry of cameras split into a local set, which this process starts and
 * stops, and a remote set, which it only holds. The single instance is built on first access to
 * Instance, and its constructor subscribes to hardware-interface changes of the kinematics
 * manager. When the active robot's interface switches to or from the CRI client type, local
 * cameras are stopped or started to match. Every change to either set raises CameraListChange.
 * Read builds cameras from XML child nodes through Create and AddLocal, and Write saves only the
 * local set.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using DataTypes;
using Kinematic;

namespace DravaLix.PkgHardware.Camera
{
	internal class CameraManager
	{
		public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static CameraManager instance = null;

		public delegate void CameraListChanged(CameraManager sender);
		public event CameraListChanged CameraListChange;
		private void InvokeCameraListChanged()
		{
			CameraListChange?.Invoke(this);
		}

		public static CameraManager Instance
		{
			get
			{
				if( instance == null)
				{
					instance = new CameraManager();
				}
				return instance;
			}
		}

		private readonly HashSet<CameraInterface> LocalCameras = new HashSet<CameraInterface>();
		private readonly HashSet<CameraInterface> RemoteCameras = new HashSet<CameraInterface>();

		private CameraManager() 
		{
			// This subscription is what keeps local cameras in step with the active robot's
			// interface.
			KinematicsManager.Instance.HardwareInterfaceChanged += Instance_HardwareInterfaceChanged;
		}

		private bool InterfaceIsRemote
		{
			get
			{
				int ActiveNr = DataTypes.Blackboard.Instance.ActiveRobot;
				// An invalid active robot number counts as local, so local cameras may run.
				return ((KinematicsManager.Instance.IsValidRobotNr(ActiveNr)) && (KinematicsManager.Instance.Robot(ActiveNr).HardwareInterface is Hardware.HardwareProtocolCRIClient));
			}
		}

		/// <summary>
		/// Starts false, so only an event that finds a remote interface counts as the first switch.
		/// </summary>
		private bool InterfaceWasRemote = false;

		private void Instance_HardwareInterfaceChanged(int robotNr)
		{
			bool isRemote = InterfaceIsRemote;
			// Whichever robot raised the event, the active robot is checked again, and only a
			// change of remote state acts.
			if (InterfaceWasRemote != isRemote)
			{
				InterfaceWasRemote = isRemote;
				if (isRemote)
				{
					((Hardware.HardwareProtocolCRIClient)KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface).RequestCameras();
					StopAll();
				}
				else
				{
					StartAll();
				}
				InvokeCameraListChanged();
			}
		}

		public void StartAll()
		{
			// While the interface is remote, local cameras stay stopped even when asked to start.
			if (!InterfaceIsRemote)
			{
				foreach (CameraInterface interf in LocalCameras)
				{
					interf.Start();
				}
			}
		}

		public void StopAll()
		{
			foreach (CameraInterface interf in LocalCameras)
			{
				interf.Stop();
			}
		}

		public void Clear()
		{
			StopAll();
			LocalCameras.Clear();
			RemoteCameras.Clear();
			InvokeCameraListChanged();
		}

		public void AddLocal(CameraInterface camera)
		{
			// Adding the same instance twice does nothing and raises no event.
			if (!LocalCameras.Contains(camera))
			{
				// Find if a camera with the same name already was added. If so, remove the existing camera
				CameraInterface existingCamera = null;
				foreach (CameraInterface interf in LocalCameras)
				{
					// Names stay unique: adding a new "Front" while an older "Front" is present
					// stops and drops the older one.
					if (interf.Name == camera.Name)
					{
						existingCamera = interf;
						break;
					}
				}

				if (existingCamera != null)
				{
					existingCamera.Stop();
					LocalCameras.Remove(existingCamera);
				}

				camera.Remote = false;
				LocalCameras.Add(camera);
				if (!InterfaceIsRemote)
				{
					camera.Start();
				}
				InvokeCameraListChanged();
			}
		}

		public void AddRemote(CameraInterface camera)
		{
			if (RemoteCameras.Contains(camera))
			{
				// remove camera
				RemoteCameras.Remove(camera);
			}

			// Unlike AddLocal, the replaced remote camera is not stopped. Removal by instance and
			// then by name leaves at most one remote camera per name.
			CameraInterface existingCamera = GetRemote(camera.Name);
			if (existingCamera != null)
			{
				RemoteCameras.Remove(existingCamera);
			}
			camera.Remote = true;
			RemoteCameras.Add(camera);
			InvokeCameraListChanged();
		}

		public void RemoveLocal(CameraInterface camera)
		{
			if (camera != null)
			{
				if (LocalCameras.Contains(camera))
				{
					camera.Stop();
					LocalCameras.Remove(camera);
					InvokeCameraListChanged();
				}
			}
		}

		public void ClearRemote()
		{
			RemoteCameras.Clear();
			InvokeCameraListChanged();
		}

		public CameraInterface GetLocal(string CameraName)
		{
			foreach (CameraInterface interf in LocalCameras)
			{
				if (interf.Name == CameraName)
				{
					return interf;
				}
			}
			return null;
		}

		public CameraInterface GetRemote(string CameraName)
		{
			foreach (CameraInterface interf in RemoteCameras)
			{
				if (interf.Name == CameraName)
				{
					return interf;
				}
			}
			return null;
		}

		public IEnumerable<CameraInterface> LocalEnumerator
		{
			get
			{
				// Returns a copy, so callers can enumerate while the sets change.
				return new HashSet<CameraInterface>(LocalCameras);
			}
		}

		public IEnumerable<CameraInterface> RemoteEnumerator
		{
			get
			{
				return new HashSet<CameraInterface>(RemoteCameras);
			}
		}

		public int CountLocal()
		{
			return LocalCameras.Count;
		}

		public int CountRemote()
		{
			return RemoteCameras.Count;
		}

		/// <summary>
		/// Creates the camera a configuration node describes (attribute Type), or null for an
		/// unknown type.
		/// </summary>
		public static CameraInterface Create(XmlNode node)
		{
			// A node without a Type attribute yields null and falls to the default case.
			switch (node.Attributes?["Type"]?.Value)
			{
				case CameraIFMO2D.CameraType:
					return new CameraIFMO2D(node);
				case CameraUSB.CameraType:
					return new CameraUSB(node);
				case CameraSolutionBinPicking.CameraType:
					return new CameraSolutionBinPicking(node);
				default:
					return null;
			}
		}

		public void Read(XmlNode CamerasNode)
		{
			foreach (XmlNode node in CamerasNode.ChildNodes)
			{
				// Nodes without attributes, such as text or comment nodes, are skipped silently.
				if ((node != null) && (node.Attributes != null))
				{
					string CameraType = node.Attributes["Type"]?.Value;
					if (CameraType != null)
					{
						CameraInterface camera = Create(node);
						// Cameras are added to those already held, not replacing them, and each
						// add raises its own event before the final one below.
						if (camera != null)
							AddLocal(camera);
						else
							log.ErrorFormat("Camera controller: Could not read camera type {0}", CameraType);
					}
					else
					{
						log.ErrorFormat("Camera controller: Could not read camera, no type given: {0}", node.Name);
					}
				}
			}
			CameraListChange?.Invoke(this);
		}

		public void Write(XmlTextWriter CamerasNode)
		{
			CamerasNode.WriteStartElement("Cameras");
			// Remote cameras are not written.
			foreach (CameraInterface interf in LocalCameras)
			{
				interf.Write(CamerasNode);
			}
			CamerasNode.WriteEndElement();
		}
	}
}
