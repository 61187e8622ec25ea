/*
 * Serves Modbus input-register reads by first refreshing a shared register array from the active
 * robot and application state, then copying the requested slice out of that array. ReadPoints
 * returns zeros if the license check fails or there is no active robot. Otherwise it walks the
 * requested addresses: most addresses inside a multi-register block are folded onto the block's
 * start, and that block's handler fills every register of the block at once. The handler then
 * moves the loop counter to the block's last address so the block is not filled again. Registers
 * that no handler writes keep whatever the shared array already holds. WritePoints never stores
 * anything: it returns silently without a license and otherwise throws NotSupportedException.
 */
using log4net;
using NModbus;
using System;
using System.Reflection;
using System.Linq;

using DataTypes;
using Kinematic;
using System.Windows;

namespace DravaLix.PkgModbus
{
    /// <summary>
    /// Provides input register values to Slave Interface
    /// </summary>
    class InputRegisterSource : DataSourceBase, IPointSource<ushort>
    {
        /// <summary>
        /// Shared register store. Its InputRegisters array is both the place handlers write into
        /// and the source of every reply, so values persist between calls. The array must be long
        /// enough for every absolute address a handler writes, up to 711 for the last position
        /// register.
        /// </summary>
        private readonly SharedData ModbusData;

        /// <summary>
        /// One static logger for the class, used for the watchdog error, missing-variable warnings
        /// and read failures.
        /// </summary>
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Getter and setter functions must throw or return default value if writing/reading given index is not possible in current operational state.
        /// </summary>
        public InputRegisterSource(SharedData data)
        {
            // Keeps a reference to the caller's SharedData, not a copy, so writes made here are
            // visible to whoever else holds it.
            ModbusData = data;
        }
        /// <summary>
        /// Reading input registers.
        /// </summary>
        /// <param name="firstAddress">First register to be read.</param>
        /// <param name="num">Number of registers to be read.</param>
        public ushort[] ReadPoints(ushort firstAddress, ushort num)
        {
            // This method MUST not require any better license level than general form to be read!
            if (!GetLicenseStatus()) return new ushort[num];
            // Without an active robot none of the handlers can run, so the caller gets an all-zero
            // array of the requested length.
            RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
            if (robot == null) return new ushort[num];

            // Any exception thrown inside the loop is caught below. Registers already written
            // before the failure stay in the shared array, but the caller still receives zeros.
            try
            {
                // Iteration counter kept separate from i, because handlers rewrite i. Once more
                // than num + 1 iterations have run, the loop logs an error and stops instead of
                // running on.
                int WDOverflow = 0;
                for (ushort i = 0; i < num; i++)
                {
                    if (WDOverflow++ > num)
                    {
                        log.ErrorFormat("Modbus: Error, Watchdog overflow detected: possible infinite loop while reading input register {0}. Leaving loop.", (ushort)(firstAddress + i));
                        break;
                    }

                    // Absolute address, computed with ushort wraparound. The range checks below
                    // fold most addresses of a block onto its first address. For example, a read
                    // starting at 30 is handled as 25, which fills the whole 25..43 error block.
                    ushort address = (ushort)(firstAddress + i);
                    // Skip any wasted space between the reading sequences, mainly for the PoKeys extensions.
                    if (address >= 25 && address < 44) { address = 25; }
                    else if (address >= 44 && address < 60) { address = 44; }
                    else if (address >= 60 && address < 76) { address = 60; }
                    else if (address >= 76 && address < 92) { address = 76; }
                    else if (address >= 400 && address < 432) { address = 400; }
                    else if (address >= 130 && address < 142) { address = 130; }
                    else if (address >= 142 && address < 166) { address = 142; }
                    else if (address >= 440 && address < 456)
                    {
                        // Number registers
                        int idx = address - 440;
                        // Address 440 reads mb_num_r1 and 455 reads mb_num_r16. Each number
                        // register is one 16-bit value, filled one address at a time.
                        string varname = string.Format("mb_num_r{0}", idx + 1);
                        try
                        {
                            // Math.Round uses its default midpoint-to-even rule, so 2.5 becomes 2
                            // and 3.5 becomes 4 before the cast.
                            ModbusData.InputRegisters[address] = (ushort)Math.Round(robot.Memory.GetNumber(varname));
                        }
                        catch (Exception)
                        {
                            // A missing or unreadable variable gives 0 plus a warning, and the
                            // read still succeeds.
                            ModbusData.InputRegisters[address] = 0;
                            log.WarnFormat(App.LoadString("MBDS_ErrVariableReadNotExist"), varname);
                        }

                        // Only this single register is filled, so the loop goes straight on to the
                        // next address without reaching the switch.
                        continue;
                    }
                    else if (address >= 456 && address < 456 + 16 * 16)
                    {
                        // Go to next position register start address
                        // First find corresponding position register
                        int idx = ((address - 456) / 16);
                        // Each of the 16 position registers takes a 16-register block starting at
                        // 456. For example, address 475 gives idx 1, which is mb_pos_r2 in block
                        // 472..487.
                        string varname = string.Format("mb_pos_r{0}", idx + 1);
                        RobotState state;
                        try
                        {
                            // If the variable cannot be read, a default RobotState is used below,
                            // so the block is still written.
                            state = robot.Memory.GetPosition(varname);
                        }
                        catch (Exception)
                        {
                            state = new RobotState();
                            log.WarnFormat(App.LoadString("MBDS_ErrVariableReadNotExist"), varname);
                        }

                        // Block layout: offsets 0-5 are base axes, 6-8 platform axes, 9-11 TCP
                        // translation from the matrix's last column, 12-14 A, B and C, and 15 the
                        // gripper, always 0. Every value is multiplied by 10 and passed through
                        // Lower16.
                        int reg = 456 + 16 * idx;

                        // Base axes
                        ModbusData.InputRegisters[reg++] = Lower16(state.axis[0] * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.axis[1] * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.axis[2] * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.axis[3] * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.axis[4] * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.axis[5] * 10);

                        // Platform axes 
                        ModbusData.InputRegisters[reg++] = Lower16(state.axis[6] * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.axis[7] * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.axis[8] * 10);

                        // TCP
                        ModbusData.InputRegisters[reg++] = Lower16(state.mat[0, 3] * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.mat[1, 3] * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.mat[2, 3] * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.A * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.B * 10);
                        ModbusData.InputRegisters[reg++] = Lower16(state.C * 10);

                        // gripper
                        ModbusData.InputRegisters[reg] = 0;

                        // Points i at the block's last address, so the next iteration starts at
                        // the following block. With firstAddress 460 and idx 0, address becomes
                        // 471 and i becomes 11, so the loop continues at 472.
                        address = (ushort)(456 + 16 * (idx + 1) - 1);
                        i = (ushort)(address - firstAddress);

                        continue;
                    }

                    // Addresses with no case are left untouched and are returned from whatever the
                    // shared array already holds.
                    switch (address)
                    {
                        // Registers 0-3 carry the software product ID, the major and minor version
                        // numbers, and the constant 1.
                        case 0: ModbusData.InputRegisters[address] = (ushort)App.SWProductID; break;
                        case 1: ModbusData.InputRegisters[address] = (ushort)App.SWVersionMajor; break;
                        case 2: ModbusData.InputRegisters[address] = (ushort)App.SWVersionMinor; break;
                        case 3: ModbusData.InputRegisters[address] = 1; break;

                        // Only the even addresses 4, 6, 8 and 10 have cases. Reads of 5, 7, 9 or
                        // 11 fall through the switch and return stored values.
                        case 4: ModbusData.InputRegisters[address] = (ushort)Blackboard.Instance.UptimeComplete; break;
                        case 6: ModbusData.InputRegisters[address] = (ushort)Blackboard.Instance.UptimeLast; break;
                        case 8: ModbusData.InputRegisters[address] = (ushort)Blackboard.Instance.UptimeEnabled; break;
                        case 10: ModbusData.InputRegisters[address] = (ushort)Blackboard.Instance.UptimeMotion; break;
                        case 12: ModbusData.InputRegisters[address] = (ushort)Blackboard.Instance.ProgramStarts; break;

                        // Cycle time multiplied by 10, then truncated by the cast.
                        case 13: ModbusData.InputRegisters[address] = (ushort)(robot.cycleTime * 10); break;

                        // Both frequency registers come from one GetFrequency call, so a read of
                        // either address fills both.
                        case 14:
                        case 15:
                            robot.GetFrequency(out double ipocfreq, out double rtcfreq);
                            // The RTC frequency is divided by 100 and the IPO frequency multiplied
                            // by 100. For example, an RTC frequency of 1000 is reported as 10.
                            ModbusData.InputRegisters[14] = (ushort)(rtcfreq * 1E-2);
                            ModbusData.InputRegisters[15] = (ushort)(ipocfreq * 100f);
                            // Sets i to 15 relative to firstAddress, so the next iteration reads
                            // address 16.
                            i = (ushort)(15 - firstAddress);
                            break;

                        // CPU usage multiplied by 100 before truncation.
                        case 16: ModbusData.InputRegisters[address] = (ushort)(App.LastCPUUsage * 100f); break;

                        // Registers 20-24 report the joint, external, gripper, platform and
                        // DIO-module counts of the hardware interface.
                        case 20:
                            // Common hardware information
                            ModbusData.InputRegisters[address] = (ushort)robot.HardwareInterface.nrOfJoints; break;
                        case 21:
                            ModbusData.InputRegisters[address] = (ushort)robot.HardwareInterface.nrOfExternalJoints; break;
                        case 22:
                            ModbusData.InputRegisters[address] = (ushort)robot.HardwareInterface.nrOfGripperJoints; break;
                        case 23:
                            ModbusData.InputRegisters[address] = (ushort)robot.HardwareInterface.nrOfPlatformJoints; break;
                        case 24:
                            ModbusData.InputRegisters[address] = (ushort)robot.HardwareInterface.nrOfDIOModules; break;

                        // Addresses 25..43 all arrive here as 25. Error codes come as one array of
                        // 9 entries, ordered joints, gripper, external, platform, then DIO.
                        case 25:
                        case 31:
                        case 34:
                        case 37:
                        case 41:
                            int NRModules = robot.HardwareInterface.nrOfAllModules;
                            int NrJoints = robot.HardwareInterface.nrOfJoints;
                            int NrGrip = robot.HardwareInterface.nrOfGripperJoints;
                            int NrExtAx = robot.HardwareInterface.nrOfExternalJoints;
                            int NrPosAx = robot.HardwareInterface.nrOfPlatformJoints;
                            int NrDIO = robot.HardwareInterface.nrOfDIOModules;
                            int[] ErrorArray = new int[9];

                            robot.HardwareInterface.GetError(ref ErrorArray);
                            for (int NrModule = 0; NrModule < ErrorArray.Length; NrModule++)
                            {
                                // Each entry is placed in its group's block: joints at 25, gripper
                                // at 34, external at 31, platform at 37, DIO at 41. With 6 joints,
                                // 1 gripper, 0 external and 2 platform axes, entries 0-5 go to
                                // 25-30, entry 6 to 34, and entries 7-8 to 37-38. The loop stops
                                // at the first entry past all counts.
                                if (NrModule < NrJoints) ModbusData.InputRegisters[25 + NrModule] = (ushort)ErrorArray[NrModule];
                                else if (NrModule < NrJoints + NrGrip) ModbusData.InputRegisters[34 + NrModule - NrJoints] = (ushort)ErrorArray[NrModule];
                                else if (NrModule < NrJoints + NrGrip + NrExtAx) ModbusData.InputRegisters[31 + NrModule - NrJoints - NrGrip] = (ushort)ErrorArray[NrModule];
                                else if (NrModule < NrJoints + NrGrip + NrExtAx + NrPosAx) ModbusData.InputRegisters[37 + NrModule - NrJoints - NrGrip - NrExtAx] = (ushort)ErrorArray[NrModule];
                                else if (NrModule < NrJoints + NrGrip + NrExtAx + NrPosAx + NrDIO) ModbusData.InputRegisters[41 + NrModule - NrJoints - NrGrip - NrExtAx - NrPosAx] = (ushort)ErrorArray[NrModule];
                                else 
                                    break;
                            }
                            // Jumps i to 43, so the loop continues at 44.
                            i = (ushort)(43 - firstAddress);
                            break;

                        case 44:
                        case 50:
                        case 53:
                        case 56:
                            // Addresses 44..59 arrive as 44. Temperatures are read one module at a
                            // time for nrOfAllModules modules and multiplied by 10. They use the
                            // same group order, with joints at 44, gripper at 53, external at 50
                            // and platform at 56; no DIO block is used.
                            int NrTotalTempModules = robot.HardwareInterface.nrOfAllModules;
                            int NrTotalJoints = robot.HardwareInterface.nrOfJoints;
                            int NrTotalGrip = robot.HardwareInterface.nrOfGripperJoints;
                            int NrTotalExtAx = robot.HardwareInterface.nrOfExternalJoints;
                            int NrTotalPosAx = robot.HardwareInterface.nrOfPlatformJoints;
                            
                            for (int NrModule = 0; NrModule < NrTotalTempModules; NrModule++)
                            {
                                if (NrModule < NrTotalJoints) ModbusData.InputRegisters[44 + NrModule] = Lower16(robot.GetTemperature(NrModule) * 10f);
                                else if (NrModule < NrTotalJoints + NrTotalGrip) ModbusData.InputRegisters[53 + NrModule - NrTotalJoints] = Lower16(robot.GetTemperature(NrModule) * 10f);
                                else if (NrModule < NrTotalJoints + NrTotalGrip + NrTotalExtAx) ModbusData.InputRegisters[50 + NrModule - NrTotalJoints - NrTotalGrip] = Lower16(robot.GetTemperature(NrModule) * 10f);
                                else if (NrModule < NrTotalJoints + NrTotalGrip + NrTotalExtAx + NrTotalPosAx) ModbusData.InputRegisters[56 + NrModule - NrTotalJoints - NrTotalGrip - NrTotalExtAx] = Lower16(robot.GetTemperature(NrModule) * 10f);
                                else 
                                    break;
                            }
                            // Continues at 60 after the temperature block.
                            i = (ushort)(59 - firstAddress);
                            break;

                        case 60:
                        case 66:
                        case 69:
                        case 72:
                            // Addresses 60..75 write nothing and only skip the block, so reads
                            // there return stored values.
                            i = (ushort)(75 - firstAddress);
                            break;

                        case 76:
                        case 82:
                        case 85:
                        case 88:
                            // Addresses 76..91 arrive as 76. A 9-entry current array is mapped in
                            // the same group order: joints at 76, gripper at 85, external at 82,
                            // platform at 88. The cast drops any fractional part, so 3.7 becomes
                            // 3.
                            int NrCurrentModules = robot.HardwareInterface.nrOfAllModules;
                            int CNrJoints = robot.HardwareInterface.nrOfJoints;
                            int CNrGrip = robot.HardwareInterface.nrOfGripperJoints;
                            int CNrExtAx = robot.HardwareInterface.nrOfExternalJoints;
                            int CNrPosAx = robot.HardwareInterface.nrOfPlatformJoints;
                            double[] CurrentArray = new double[9];

                            robot.HardwareInterface.GetCurrent(ref CurrentArray);
                            for (int NrModule = 0; NrModule < CurrentArray.Length; NrModule++)
                            {
                                if (NrModule < CNrJoints) ModbusData.InputRegisters[76 + NrModule] = (ushort)CurrentArray[NrModule];
                                else if (NrModule < CNrJoints + CNrGrip) ModbusData.InputRegisters[85 + NrModule - CNrJoints] = (ushort)CurrentArray[NrModule];
                                else if (NrModule < CNrJoints + CNrGrip + CNrExtAx) ModbusData.InputRegisters[82 + NrModule - CNrJoints - CNrGrip] = (ushort)CurrentArray[NrModule];
                                else if (NrModule < CNrJoints + CNrGrip + CNrExtAx + CNrPosAx) ModbusData.InputRegisters[88 + NrModule - CNrJoints - CNrGrip - CNrExtAx] = (ushort)CurrentArray[NrModule];
                                else 
                                    break;
                            }
                            // Continues at 92 after the current block.
                            i = (ushort)(91 - firstAddress);
                            break;

                        // Supply voltage is scaled by 0.1, supply current is reported unscaled,
                        // and battery percentage is multiplied by 10.
                        case 92: ModbusData.InputRegisters[address] = (ushort)(0.1 * robot.RobotState.supplyVoltage); break;
                        case 93: ModbusData.InputRegisters[address] = (ushort)(robot.RobotState.supplyCurrent); break;
                        case 94: ModbusData.InputRegisters[address] = (ushort)(10.0f * robot.RobotState.batteryPercent); break;

                        case 95:
                            // A remote-controller robot always reports Normal. Otherwise the
                            // global kinematic error state is used and encoded by
                            // FromKinematicState.
                            KinematicState remoteState = KinematicState.Normal;
                            if (!robot.IsRemoteController())
                            {
                                remoteState = DataTypes.ComCentral.Instance.KinErrorHandler.KinematicErrorState;
                            }
                            ModbusData.InputRegisters[address] = FromKinematicState(remoteState);
                            break;

                        #region RTCT

                        case 130:
                        case 136:

                            {
                                // Addresses 130..141 arrive as 130. Six values, each multiplied by
                                // 100, are written as Lower16/Upper16 pairs: the lower half at the
                                // even address, the upper half at the next one. X comes from
                                // mat[0,3] into 130-131.
                                var rtct = robot.RobotState;

                                double tcpX = 100 * rtct.mat[0, 3];
                                double tcpY = 100 * rtct.mat[1, 3];
                                double tcpZ = 100 * rtct.mat[2, 3];
                                double tcpA = 100 * rtct.A;
                                double tcpB = 100 * rtct.B;
                                double tcpC = 100 * rtct.C;

                                ModbusData.InputRegisters[130] = Lower16(tcpX);
                                ModbusData.InputRegisters[131] = Upper16(tcpX);
                                ModbusData.InputRegisters[132] = Lower16(tcpY);
                                ModbusData.InputRegisters[133] = Upper16(tcpY);
                                ModbusData.InputRegisters[134] = Lower16(tcpZ);
                                ModbusData.InputRegisters[135] = Upper16(tcpZ);
                                ModbusData.InputRegisters[136] = Lower16(tcpA);
                                ModbusData.InputRegisters[137] = Upper16(tcpA);
                                ModbusData.InputRegisters[138] = Lower16(tcpB);
                                ModbusData.InputRegisters[139] = Upper16(tcpB);
                                ModbusData.InputRegisters[140] = Lower16(tcpC);
                                ModbusData.InputRegisters[141] = Upper16(tcpC);

                                // Continues at 142.
                                i = (ushort)(141 - firstAddress);
                            }
                            break;

                        #endregion

                        #region RTCJ

                        // Addresses 142..165 arrive as 142. Six base axes go to 142-153 and three
                        // platform axes to 154-159, each multiplied by 100 and split into
                        // lower/upper pairs. The gripper state goes to 160-161. Registers 162-165
                        // are not written.
                        case 142: // 6 axes
                        case 154:
                        case 160:
                            for (int jnt = 0; jnt < 6; ++jnt)
                            {
                                var value = 100 * robot.RobotState.axis[jnt];
                                ModbusData.InputRegisters[142 + 2*jnt] = Lower16(value);
                                ModbusData.InputRegisters[142 + 2*jnt+1] = Upper16(value);
                            }
                            for (int jnt = 0; jnt < 3; ++jnt)
                            {
                                var value = 100 * robot.RobotState.axis[6+jnt];
                                ModbusData.InputRegisters[154 + 2 * jnt] = Lower16(value);
                                ModbusData.InputRegisters[154 + 2 * jnt + 1] = Upper16(value);
                            }

                            {
                                double val = 100 * robot.RobotState.gripperState;
                                ModbusData.InputRegisters[160] = Lower16(val);
                                ModbusData.InputRegisters[161] = Upper16(val);
                            }

                            // Continues at 166 after the joint block.
                            i = (ushort)(165 - firstAddress);
                            break;
                        #endregion

                        #region RTCX
                        // These addresses are not folded, so this case runs only when the loop
                        // lands exactly on 174 or 178. A read starting at 176 refreshes all six
                        // registers when it reaches 178. Platform x and y are multiplied by 100000
                        // and the heading in degrees by 100.
                        case 174:
                        case 178:
                            {
                                var val = 100000 * robot.RobotState.platformPosition.x;
                                ModbusData.InputRegisters[174] = Lower16(val);
                                ModbusData.InputRegisters[175] = Upper16(val);
                            }
                            {
                                var val = 100000 * robot.RobotState.platformPosition.y;
                                ModbusData.InputRegisters[176] = Lower16(val);
                                ModbusData.InputRegisters[177] = Upper16(val);
                            }
                            {
                                var val = 100 * robot.RobotState.platformPosition.HeadingDeg;
                                ModbusData.InputRegisters[178] = Lower16(val);
                                ModbusData.InputRegisters[179] = Upper16(val);
                            }
                            // Sets i to 178 relative to firstAddress, so the next address read is
                            // 179, which has no case.
                            i = (ushort)(178 - firstAddress);
                            break;
                        #endregion

                        case 207:
                        case 208:
                        case 209:
                        case 210:
                            // Packs 64 digital inputs into registers 207-210, 16 per register,
                            // with input 16*i0+i1 as bit i1 of register 207+i0. Input 17 alone
                            // sets register 208 to 2. Each register is cleared before its bits are
                            // set.
                            for (int i0 = 0; i0 < 4; ++i0)
                            {
                                ModbusData.InputRegisters[207 + i0] = 0;
                                for (int i1 = 0; i1 < 16; ++i1)
                                {
                                    int index = 16 * i0 + i1;
                                    if (robot.RobotState.digitalIn[index])
                                    {
                                        ushort mask = (ushort)(1 << i1);
                                        ModbusData.InputRegisters[207 + i0] |= mask;
                                    }
                                }
                            }
                            // Continues at 211.
                            i = (ushort)(210 - firstAddress);
                            break;

                        case 262:
                            // Counts programs with CountProgramsNoDummy. Register 264, below,
                            // instead guards with CountPrograms before reading the active
                            // program's command count.
                            ModbusData.InputRegisters[address] = (ushort)robot.Ipo.CountProgramsNoDummy; break;
                        case 263:
                            ModbusData.InputRegisters[address] = (ushort)robot.Ipo.ActiveProgram; break;
                        case 264:
                            if (robot.Ipo.CountPrograms > robot.Ipo.ActiveProgram)
                                ModbusData.InputRegisters[address] = (ushort)robot.Ipo.Program(robot.Ipo.ActiveProgram).CountCommands;
                            else ModbusData.InputRegisters[address] = 0;
                            break;
                        case 265:
                            ModbusData.InputRegisters[address] = (ushort)robot.Ipo.CurrentCommandNr; break;
                        case 266:
                            // The last interpolator stop reason is encoded by FromIPOStopReason.
                            ModbusData.InputRegisters[address] = FromIPOStopReason(robot.Ipo.LastStopReason); break;

                        case 400:
                            StringToRegisters(robot.GetErrorMessage(), out ushort[] errorRegisters);
                            // The error text is copied in starting at 400. Reads from 400 to 431
                            // all map to this case. The block holds 32 registers (64 characters):
                            // it is cleared first and a longer text is cut.
                            Array.Clear(ModbusData.InputRegisters, 400, 32);
                            Array.Copy(errorRegisters, 0, ModbusData.InputRegisters, 400, Math.Min(errorRegisters.Length, 32));
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception message is logged through a localized format string. The all-zero
                // reply has the requested length.
                log.ErrorFormat(App.LoadString("MBDS_ErrInputRegisterRead"), e.Message);
                return new ushort[num];
            }

            // The reply is a fresh array, so the caller never receives a reference to the shared
            // store.
            ushort[] vals = new ushort[num];
            // A start address at or beyond the array's end yields all zeros. Otherwise the copy
            // length is capped, so a read running past the end gets zeros for the overflow. If the
            // array held 720 registers, a read of 20 from 710 would copy 10 values and leave 10
            // zeros.
            if (firstAddress<ModbusData.InputRegisters.Length)
            {
                int count = Math.Min((int)num, ModbusData.InputRegisters.Length - firstAddress);
                Array.Copy(ModbusData.InputRegisters, firstAddress, vals, 0, count);
            }
            return vals;
        }

        /// <summary>
        /// Input registers are read-only. Without a license the call returns without error; with
        /// one it throws NotSupportedException, so a licensed Modbus client sees the write
        /// rejected.
        /// </summary>
        public void WritePoints(ushort firstAddress, ushort[] points)
        {
            // This method MUST not require any better license level than general form to be available!
            if (!GetLicenseStatus()) return;
            // Writing not allowed on input registers
            throw new NotSupportedException("Writing to input registers is not allowed!");
        }


    }
}
