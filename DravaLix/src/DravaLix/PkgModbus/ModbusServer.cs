using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using log4net;

using NModbus;

using Kinematic;


namespace DravaLix.PkgModbus
{
  public class ModbusServer : IDisposable
  {
    // Logging
    public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    IModbusSlaveNetwork network = null;
    bool active = false;
    DataStore dataStore;
    CancellationTokenSource cancellationTokenSource = null;
    Task task;
    
    #region Network and access properties

    IPAddress ipAddress = IPAddress.Any;
    public IPAddress IPAddress
    {
      get { return ipAddress; }
      set
      {
        // Any change of address, port or Active restarts the server; setting the same value does
        // nothing.
        if (ipAddress != value)
        {
          ipAddress = value;
          Restart();
        }
      }
    }

    int port = 502;
    public int Port
    {
      get { return port; }
      set
      {
        if (port != value)
        {
          port = value;
          Restart();
        }
      }
    }

    public bool Active
    {
      get { return active; }
      set
      {
        if (active != value)
        {
          active = value;
          Restart();
        }
      }
    }

    // Internal state

    bool IsRunning
    {
      get { return (task != null) && !task.IsCompleted && !task.IsCanceled && !task.IsFaulted; }
    }

    #endregion

    public ModbusServer() { }

    ~ModbusServer()
    {
      Dispose();
    }

    /// <summary>
    /// Disposes of the controller and all its resources. Calling it multiple times is allowed.
    /// Destruction will also dispose of all resources.
    /// </summary>
    public void Dispose()
    {
      Stop();
    }

    public void Restart()
    {
      Stop();
      if (active)
      {
        Start();
      }
    }

    private void Start()
    {
      // A task that has completed, been cancelled or faulted is cleaned up first, so that a new
      // one can be started.
      if (task != null)
      {
        if (!IsRunning)
        {
          Stop();
        }
      }

      if (task == null)
      {
        // Check if this feature is enabled.
        if (LicenseManager.Instance.License.IsFeatureEnabled(LicenseManager.LicenseData.Feature.ModbusServer, true))
        {
          log.InfoFormat(App.LoadString("MBServer_StartingAt"), IPAddress, Port);

          var endpoint = new IPEndPoint(IPAddress, Port);

          var tcpListener = new TcpListener(endpoint);
          tcpListener.Start();

          dataStore = new DataStore();
          // When the licence expires, Stop is called from inside the data store.
          dataStore.LicenseExpired += DataStore_LicenseExpired;

          IModbusFactory modbusFactory = new NModbus.ModbusFactory();
          network = modbusFactory.CreateSlaveNetwork(tcpListener);

          // The server answers only as unit id 1.
          IModbusSlave mbSlave = modbusFactory.CreateSlave(1, dataStore);
          network.AddSlave(mbSlave);

          cancellationTokenSource = new CancellationTokenSource();
          task = network.ListenAsync(cancellationTokenSource.Token);

          // Modbus variables are turned on for the robot that is active at start. Stop turns them
          // off on whichever robot is active at that moment.
          CreateVariables();

          log.Info(App.LoadString("MBServer_Started"));
        }
        else
        {
          log.Warn(App.LoadString("MBServer_StartEvalExpired"));
        }
      }
    }
    

    private void DataStore_LicenseExpired()
    {
      log.Warn(App.LoadString("MBServer_EvalExpired"));

      Stop();
    }

    /// <summary>
    /// Waits until the listening task has ended, so that Restart can start a new listener right
    /// after it. Also called from inside a request (licence expiry): the listening task does not
    /// wait for the connections, so this cannot block on itself.
    /// </summary>
    private void Stop()
    {
      if (task != null)
      {
        log.Info(App.LoadString("MBServer_Stopping"));

        cancellationTokenSource.Cancel();
        try
        {
          // Cancelling makes ListenAsync end with an exception, which is swallowed here so that
          // cleanup still runs.
          task.Wait();
        }
        catch (Exception)
        {
          // in this case, it is expected we throw an operation cancelled exception
        }

        network.Dispose();

        DestroyVariables();

        // Clearing the task is what makes Start create a new listener, and it lets repeated calls
        // to Stop return early.
        task = null;

        log.Info(App.LoadString("MBServer_Stopped"));
      }
    }


    #region variables
    void CreateVariables()
    {
      Kinematic.RobotMaster rob = Kinematic.KinematicsManager.Instance.GetActiveRobot();
      if (rob != null)
      {
        // enable modbus variables
        rob.Memory.EnableModbusVariables = true;
      }
    }

    void DestroyVariables()
    {
      Kinematic.RobotMaster rob = Kinematic.KinematicsManager.Instance.GetActiveRobot();
      if (rob != null)
      {
        // disable modbus variables
        rob.Memory.EnableModbusVariables = false;
      }
    }

    public bool GetExternalJointVelocity(int extJointNum, out float vel)
    {
      vel = 0;
      if(dataStore != null && extJointNum >= 0 && extJointNum < 3)
      {
        // using the 'raw' functions for reading the data without triggering the store customly
        // it is the responsibility of the upper level to handle this
        Int32 v0 = ((HoldingRegistersSource)dataStore.HoldingRegisters).GetPointRaw((ushort)(181 + extJointNum * 2));
        Int32 v1 = ((HoldingRegistersSource)dataStore.HoldingRegisters).GetPointRaw((ushort)(181 + extJointNum * 2 + 1));

        if(v0 != 0 || v1 != 0)
        {
          // Two 16-bit registers form one 32-bit value in tenths, low word first. Example: v0 =
          // 100, v1 = 0 gives 10.0. A velocity of exactly zero reads the same as no velocity set,
          // so it returns false.
          vel = 0.1f * (v0 | (v1 << 16));
          return true;
        }
          
      }

      return false;
    }

    public void ResetExternalJointVelocities()
    {
      if (dataStore == null)
      {
        return;
      }
      // Clears all six registers, 181 to 186, which hold the velocities of all three external
      // joints.
      for (int i = 0; i < 6; i++)
      {
        ((HoldingRegistersSource)dataStore.HoldingRegisters).SetPointRaw((UInt16)(181 + i), 0);
      }
    }


    #endregion variables
  }
}
