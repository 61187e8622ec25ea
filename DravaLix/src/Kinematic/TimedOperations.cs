/*
 * Runs a one-shot automatic hardware connect. Each CheckOperations call measures the time since
 * construction, and once 10 seconds have passed it connects the RobotMaster if the PLC interface
 * asks for auto connect and no connection exists yet.
 */
using DravaLix;
using DataTypes;
using log4net;
using System;
using System.Reflection;

namespace Kinematic
{
    public class TimedOperations
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly RobotMaster pRM;
        private readonly DateTime startTime;
        private bool flagAutoConnectDone = false;
        /// <summary>
        /// Delay in milliseconds, measured from construction, before auto connect is considered.
        /// </summary>
        private readonly int msAutoConnect = 10000;

        public TimedOperations(RobotMaster rm)
        {
            pRM = rm;
            startTime = DateTime.Now;
        }

        public void CheckOperations()
        {
            // check for auto connect
            if (flagAutoConnectDone) return;
            TimeSpan span = DateTime.Now - startTime;

            if (span.TotalMilliseconds < msAutoConnect) return;

            if (Blackboard.Instance.plcInterfaceNr.flagAutoConnect && !pRM.IsConnected)
            {
                log.InfoFormat("PLCInterface: triggering AutoConnect after {0} ms", span.TotalMilliseconds.ToString("0.0"));
                pRM.ConnectToHardwareDirect();
            }
            // Set whether or not a connect was triggered, so the check runs only once after the
            // delay.
            flagAutoConnectDone = true;
        }
    }
}
