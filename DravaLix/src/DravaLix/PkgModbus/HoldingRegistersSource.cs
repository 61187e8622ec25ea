/*
 * Serves the Modbus holding register table to NModbus. Before a read it refreshes the requested
 * registers from the active robot, and after a write it turns the written registers into robot
 * commands. ReadPoints and WritePoints both work on the HoldingRegisters array of the SharedData
 * object passed in. A read first recomputes the requested addresses from robot state, program
 * memory and global signals, then copies from the array. A write copies into the array first and
 * then walks the addresses, so each command takes its arguments back from the array. Groups that
 * span several registers are handled as whole units by remapping the address or moving the loop
 * index forward.
 */
using DataTypes;
using DravaLix.PkgModbus.Mapping;
using System;
using System.Linq;

namespace DravaLix.PkgModbus
{
    using axis = DataTypes.RobotState.Axis;

    /// <summary>
    /// Provides access to the holding register table for NModbus. Interfaces with the rest of DravaLix program using the shared ModbusData objcet.
    /// </summary>
    internal class HoldingRegistersSource : DataSourceBase, NModbus.IPointSource<ushort>
    {
        /// <summary>
        /// Logger named after the declaring type, shared by all instances.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Owns no storage of its own: every read and write goes to the HoldingRegisters array of
        /// this shared object, so other parts of the program see Modbus writes and supply values
        /// for reads through it.
        /// </summary>
        private readonly SharedData ModbusData;

        public HoldingRegistersSource(SharedData data) : base()
        {
            this.ModbusData = data;
        }

        /// <summary>
        /// Indicates if the given path resolves to a location within the given folder.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            // GetFullPath resolves relative parts such as "..", so a name that climbs out of the
            // folder is caught by the prefix test below.
            string fullFolder = System.IO.Path.GetFullPath(folder);
            // Without the trailing separator, a sibling folder whose name only starts with the
            // same text, such as "Programs2" next to "Programs", would pass the prefix test.
            if (!fullFolder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                fullFolder += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(path);
            // The comparison ignores case. For example, "Programs/../x.prg" resolves to the parent
            // folder, does not start with the "Programs/" prefix, and gives false.
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a value from the holding registers.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public ushort GetPointRaw(ushort address)
        {
            // Raw access with no refresh from the robot. An address past the end of the table
            // reads as 0 instead of throwing.
            if (address >= this.ModbusData.HoldingRegisters.Length)
            {
                return 0;
            }

            return this.ModbusData.HoldingRegisters[address];
        }
        
        /// <summary>
        /// Sets the value of the holding register.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="value"></param>
        public void SetPointRaw(ushort address, ushort value)
        {
            // Writes past the end of the table are silently dropped, and no command is interpreted
            // here, unlike WritePoints.
            if (address < this.ModbusData.HoldingRegisters.Length)
            {
                this.ModbusData.HoldingRegisters[address] = value;
            }
        }

        /// <summary>
        /// Reads the sequence of registers starting at the given address.
        /// Updates the registers from sequential program.
        /// </summary>
        /// <param name="firstAddress"></param>
        /// <param name="num"></param>
        /// <returns></returns>
        public ushort[] ReadPoints(ushort firstAddress, ushort num)
        {
            // Without a valid license from the base class, the client gets num zeros and no robot
            // state is touched.
            if (!GetLicenseStatus())
            {
                return new ushort[num];
            }

            // All refreshed values come from the currently active robot. With no active robot the
            // read also returns num zeros.
            Kinematic.RobotMaster R = Kinematic.KinematicsManager.Instance.GetActiveRobot();
            if (R == null)
            {
                return new ushort[num];
            }

            ushort[] buffer;
            try
            {
                // Counts passes through the loop and stops it after num + 1 passes. Index jumps
                // below only move i forward, so the count normally stays within num.
                int watchdog = 0;
                for (int i = 0; i < num; i++)
                {
                    if (watchdog++ > num) // too many tries -> infinite loop within this code
                    {
                        log.ErrorFormat("Modbus: Error, Watchdog overflow detected: possible infinite loop while reading holding register {0}. Leaving loop.", firstAddress + i);
                        break;
                    }
                    // The address arithmetic wraps in ushort, so the real register is firstAddress
                    // + i modulo 65536.
                    ushort regAdr = (ushort)(firstAddress + i);
                    // Any address inside 130..141 is treated as 130, whose case moves the loop on
                    // to 181. Registers 130..180 are therefore not refreshed here and are returned
                    // as last stored in the shared array.
                    if (regAdr >= 130 && regAdr < 142) // The first control command must be first -> skip over the other ones. Will be sent later in this loop but we dont want to break the firstControl command by reading the later address
                    {
                        regAdr = 130; // Make the address of the first 
                    }
                    else if (regAdr >= 181 && regAdr < 187) // first control command before other commanded velocites
                    {
                        // Any address in 181..186 refreshes all six velocity registers through
                        // case 181.
                        regAdr = 181;
                    }
                    else if (regAdr >= 267 && regAdr < 299) // selected program name
                    {
                        // A read that starts inside a name block still rebuilds the whole
                        // 32-register name, so the copied part is consistent with the rest.
                        regAdr = 267;
                    }
                    else if (regAdr >= 299 && regAdr < 331) // selected logic program name
                    {
                        regAdr = 299;
                    }
                    else if (regAdr >= 440 && regAdr < 456)
                    {
                        // Registers 440..455 map one to one onto numeric program variables. For
                        // example, address 443 gives blockIdx 3 and the variable mb_num_w4.
                        int blockIdx = regAdr - 440;
                        string varName = string.Format("mb_num_w{0}", blockIdx + 1);
                        try
                        {
                            // The variable is rounded to the nearest integer before the cast, so
                            // 3.6 is sent as 4.
                            ModbusData.HoldingRegisters[regAdr] = (ushort)Math.Round(R.Memory.GetNumber(varName));
                        }
                        catch (Exception)
                        {
                            // A missing variable or a failed lookup leaves 0 in the register and
                            // logs a warning instead of failing the whole read.
                            ModbusData.HoldingRegisters[regAdr] = 0;
                            log.WarnFormat(App.LoadString("MBDS_ErrVariableReadNotExist"), varName);
                        }
                        // Skips the switch, since this register has been fully handled.
                        continue;
                    }
                    else if (regAdr >= 456 && regAdr < 712)
                    {
                        // Registers 456..711 hold 16 position variables of 16 registers each. For
                        // example, address 475 gives blockIdx (475 - 456) / 16 = 1, the variable
                        // mb_pos_w2, and the block start 472.
                        int blockIdx = (regAdr - 456) / 16; // one block per 16 registers
                        string varName = string.Format("mb_pos_w{0}", blockIdx + 1);
                        RobotState robPos;
                        try
                        {
                            robPos = R.Memory.GetPosition(varName);
                        }
                        catch (Exception)
                        {
                            // An unknown position variable is sent as a default RobotState, after
                            // a warning.
                            robPos = new RobotState();
                            log.WarnFormat(App.LoadString("MBDS_ErrVariableReadNotExist"), varName);
                        }
                        // Each address inside the block rewrites all 16 registers of that block,
                        // so a partial read still returns values from a single lookup of the
                        // variable.
                        int registerOffs = 456 + (0x10 * blockIdx); // 16 registers per block

                        // Values are scaled by 10 and cast to ushort, so 12.34 becomes 123;
                        // negative values go through Lower16 to two's complement, which
                        // WritePoints reverses with a (short) cast.
                        ModbusData.HoldingRegisters[registerOffs] = Lower16(10 * robPos.axis[(int)axis.X]);
                        // Each register carries one value in tenths, in the order X, Y, Z, A4, A5,
                        // A6, E1, E2, E3, then the translation column of the matrix and the angles
                        // A, B and C.
                        ModbusData.HoldingRegisters[registerOffs + 1] = Lower16(10 * robPos.axis[(int)axis.Y]);
                        ModbusData.HoldingRegisters[registerOffs + 2] = Lower16(10 * robPos.axis[(int)axis.Z]);
                        ModbusData.HoldingRegisters[registerOffs + 3] = Lower16(10 * robPos.axis[(int)axis.A4]);
                        ModbusData.HoldingRegisters[registerOffs + 4] = Lower16(10 * robPos.axis[(int)axis.A5]);
                        ModbusData.HoldingRegisters[registerOffs + 5] = Lower16(10 * robPos.axis[(int)axis.A6]);
                        ModbusData.HoldingRegisters[registerOffs + 6] = Lower16(10 * robPos.axis[(int)axis.E1]);
                        ModbusData.HoldingRegisters[registerOffs + 7] = Lower16(10 * robPos.axis[(int)axis.E2]);
                        ModbusData.HoldingRegisters[registerOffs + 8] = Lower16(10 * robPos.axis[(int)axis.E3]);

                        // These three registers carry the translation part of the homogeneous
                        // matrix, column 3, rows 0 to 2.
                        ModbusData.HoldingRegisters[registerOffs + 9] = Lower16(10 * robPos.mat[0, 3]); // X
                        ModbusData.HoldingRegisters[registerOffs + 10] = Lower16(10 * robPos.mat[1, 3]); // Y
                        ModbusData.HoldingRegisters[registerOffs + 11] = Lower16(10 * robPos.mat[2, 3]); // Z

                        ModbusData.HoldingRegisters[registerOffs + 12] = Lower16(10 * robPos.A);
                        ModbusData.HoldingRegisters[registerOffs + 13] = Lower16(10 * robPos.B);
                        ModbusData.HoldingRegisters[registerOffs + 14] = Lower16(10 * robPos.C);
                        // Register 15 is the conversion selector that WritePoints reads. Sending 0
                        // means that writing the block back unchanged stores it with PositionBoth.
                        ModbusData.HoldingRegisters[registerOffs + 15] = 0; // Configuration is all 0 for robots without external axis and since we need 16 registers here for the block
                        continue;
                    }
                    // Addresses not matched by any case below, and not remapped above, are
                    // returned unchanged from the shared array.
                    switch (regAdr)
                    {
                        case 332:
                            // 332 is left as stored, with no refresh.
                            continue;
                        case 440:
                            continue;
                        case 456:
                            continue;

                        case 200:
                        case 201:
                        case 202:
                        case 203:
                        case 204:
                        case 205:
                        case 206:
                            // Packs global signals 0..99 into seven registers, 16 per register and
                            // low bit first. For example, signal 37 gives j = 2 and k = 5, which
                            // is bit 5 (value 32) of register 202. Register 206 carries only
                            // signals 96..99 in bits 0..3.
                            for (int j = 0; j < 7; j++)
                            {
                                // The register is cleared before the bits are ORed in, so signals
                                // that went off are not left set from the previous read.
                                ModbusData.HoldingRegisters[200 + j] = 0;
                                for (int k = 0; k < 16; k++)
                                {
                                    int l = 16 * j + k;
                                    if (l >= 100) break; // Only 100 signals, rest is zero padding

                                    if (GlobalSignalsSingleton.Instance.GetSignalState(l))
                                    {
                                        ushort mask = (ushort)(1 << k);
                                        ModbusData.HoldingRegisters[200 + j] |= mask;
                                    }
                                }
                            }
                            // Any address in 200..206 refreshes all seven registers at once. The
                            // next pass then continues at 207.
                            i = (206 - firstAddress);
                            break;

                        case 207:
                        case 208:
                        case 209:
                        case 210:
                            // Packs the robot's 64 digital outputs into registers 207..210 in the
                            // same low-bit-first layout, so output 20 is bit 4 of register 208.
                            for (int j = 0; j < 4; j++)
                            {
                                ModbusData.HoldingRegisters[207 + j] = 0;
                                for (int k = 0; k < 16; k++)
                                {
                                    int l = 16 * j + k;
                                    if (R.RobotState.digitalOut[l])
                                    {
                                        ushort mask = (ushort)(1 << k);
                                        ModbusData.HoldingRegisters[207 + j] |= mask;
                                    }
                                }
                            }
                            // After the i++ the loop resumes at address 211.
                            i = (210 - firstAddress); // skip these addresses now
                            break;

                        case 130:
                        case 136:
                        case 142:
                        case 154:
                        case 174:
                        case 178:
                        case 180:
                            // Addresses 130..180 are not computed on read. The loop jumps so that
                            // the next address handled is 181.
                            i = (180 - firstAddress); // skip to the end of these blocks
                            break;

                        case 181:
                            // Each velocity set point for E1, E2 and E3 is scaled by 10 and split
                            // over two registers through Lower16 and Upper16. WritePoints joins
                            // the same register pairs with ToInt and scales by 0.1, so 12.5 goes
                            // out as 125 and comes back as 12.5.
                            ModbusData.HoldingRegisters[181] = Lower16(R.RobotState.velSetPoint[(int)axis.E1] * 10);
                            ModbusData.HoldingRegisters[182] = Upper16(R.RobotState.velSetPoint[(int)axis.E1] * 10);
                            ModbusData.HoldingRegisters[183] = Lower16(R.RobotState.velSetPoint[(int)axis.E2] * 10);
                            ModbusData.HoldingRegisters[184] = Upper16(R.RobotState.velSetPoint[(int)axis.E2] * 10);
                            ModbusData.HoldingRegisters[185] = Lower16(R.RobotState.velSetPoint[(int)axis.E3] * 10);
                            ModbusData.HoldingRegisters[186] = Upper16(R.RobotState.velSetPoint[(int)axis.E3] * 10);
                            // After the i++ the loop continues at 187, past the six velocity
                            // registers.
                            i = (186 - firstAddress); // five more steps
                            break;
                        case 187:
                            // The override is sent in percent, as the robot holds it.
                            ModbusData.HoldingRegisters[(int)regAdr] = (ushort)R.GetOverride();
                            break;
                        case 188:
                            // FromMotionType, FromRunState and FromReplayMode in the base class
                            // map the robot's enums to register values. The matching To... methods
                            // are used on write, so the codes must stay in step.
                            ModbusData.HoldingRegisters[(int)regAdr] = FromMotionType(R.GetMode());
                            break;
                        case 260:
                            ModbusData.HoldingRegisters[(int)regAdr] = FromRunState(R.Ipo.RunState);
                            break;
                        case 261:
                            ModbusData.HoldingRegisters[(int)regAdr] = FromReplayMode(R.Ipo.ReplayMode);
                            break;
                        case 267:
                            // With no program loaded the name is empty, so all 32 registers become
                            // 0.
                            string nameProg = R.Ipo.IsProgramLoaded ? R.Ipo.MainProgramName : "";
                            StringToRegisters(nameProg, out ushort[] nameProgR);
                            // The name occupies up to 32 registers. Those past the encoded length
                            // are zeroed, so a shorter new name leaves no characters of an older,
                            // longer one.
                            for (ushort j = 0; j < 32; j++)
                            {
                                if (j < nameProgR.Length)
                                {
                                    ModbusData.HoldingRegisters[267 + j] = nameProgR[j];
                                }
                                else
                                {
                                    ModbusData.HoldingRegisters[267 + j] = 0;
                                }
                            }
                            // After the i++ the loop resumes at 299, the start of the logic
                            // program name.
                            i = 298 - firstAddress; // advance by 32 steps
                            break;
                        case 299:
                            // Same layout as the main program name, but it reports the second
                            // interpolator, Ipo2.
                            string namePLC = R.Ipo2.IsProgramLoaded ? R.Ipo2.MainProgramName : "";
                            StringToRegisters(namePLC, out ushort[] namePLCR);
                            for (ushort j = 0; j < 32; j++)
                            {
                                if (j < namePLCR.Length)
                                {
                                    ModbusData.HoldingRegisters[299 + j] = namePLCR[j];
                                }
                                else
                                {
                                    ModbusData.HoldingRegisters[299 + j] = 0;
                                }
                            }
                            // After the i++ the loop resumes at 331.
                            i = 330 - firstAddress; // advance by 32 steps
                            break;

                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while refreshing is logged, and the client gets zeros instead of a
                // mix of fresh and stale values.
                log.ErrorFormat(App.LoadString("MBDS_ErrHoldingRegisterRead"), e.Message);
                return new ushort[num];
            }

            // The copy happens after the refresh loop, so the response reflects the values just
            // computed. Addresses past the end of the table come back as 0.
            buffer = new ushort[num];
            if (firstAddress < this.ModbusData.HoldingRegisters.Length)
            {
                // For example, with a table of 1000 registers, a request for 10 registers starting
                // at 995 copies 5 values and leaves the last 5 at zero.
                int nToCopy = Math.Min(num, this.ModbusData.HoldingRegisters.Length - firstAddress); // avoid buffer overrun
                System.Array.Copy(this.ModbusData.HoldingRegisters, firstAddress, buffer, 0, nToCopy); // copy a block of the local array to the output
            }

            return buffer;
        }
        
        /// <summary>
        /// Writes the sequence of new registers starting at the first address in the holding registers
        /// and interprets the commands written.
        /// </summary>
        /// <param name="firstAddress"></param>
        /// <param name="newRegisters"></param>
        public void WritePoints(ushort firstAddress, ushort[] newRegisters)
        {
            // Without a license the whole write is discarded. Neither the shared table nor the
            // robot is touched.
            if (!GetLicenseStatus())
            {
                return;
            }

            // Commands are applied to the robot that is active at the time of the write. With none
            // active the write is discarded.
            Kinematic.RobotMaster R = Kinematic.KinematicsManager.Instance.GetActiveRobot();
            if (R == null)
            {
                return;
            }

            try
            {
                // Caps the interpretation loop at n + 1 passes, as in ReadPoints.
                int watchdog = 0;
                int n = newRegisters.Length;

                // Store the values directly in the allocated modbus array
                if (firstAddress < ModbusData.HoldingRegisters.Length)
                {
                    // The table is updated before any command is interpreted, so commands that
                    // read several registers see every value from this request. Registers that the
                    // request does not cover keep their earlier contents.
                    int nToCopy = Math.Min(n, ModbusData.HoldingRegisters.Length - firstAddress); // avoid buffer overrun
                    System.Array.Copy(newRegisters, 0, ModbusData.HoldingRegisters, firstAddress, nToCopy); // copy a block of the local array to the output 
                }

                // Interpret commands written
                for (int i = 0; i < n; i++) // loop through received registers
                {
                    // Logs the start address plus the current index when the pass limit is
                    // exceeded.
                    if (watchdog++ > n) // too many tries -> infinite loop within this code
                    {
                        log.ErrorFormat("Modbus: Error, Watchdog overflow detected: possible infinite loop while writing holding register {0}. Leaving loop.", firstAddress + i);
                        break;
                    }
                    ushort regAdr = (ushort)(firstAddress + i);
                    // Addresses 130..141 are folded to 130, whose case moves the loop on without
                    // sending anything back to the robot.
                    if (regAdr >= 130 && regAdr < 142) // The first control command must be first -> skip over the other ones. Will be sent later in this loop but we dont want to break the firstControl command by writing the later address
                    {
                        regAdr = 130; // Make the address of the first 
                    }
                    else if (regAdr >= 181 && regAdr < 187) // first control command before other commanded velocites
                    {
                        // A write to any of 181..186 triggers a single velocity command built from
                        // all six registers.
                        regAdr = 181;
                    }
                    else if (regAdr >= 267 && regAdr < 299) // selected program name
                    {
                        // A write into any part of the name block reloads the program named by the
                        // whole 32-register block.
                        regAdr = 267;
                    }
                    else if (regAdr >= 299 && regAdr < 331) // selected logic program name
                    {
                        regAdr = 299;
                    }
                    else if (regAdr >= 440 && regAdr < 456)
                    {
                        // Each register in 440..455 is stored as its unsigned value in the numeric
                        // variable mb_num_w1..mb_num_w16, so 65535 is stored as 65535, not -1.
                        int blockIdx = regAdr - 440;
                        string varName = string.Format("mb_num_w{0}",blockIdx + 1);
                        R.Memory.Store(new Programs.MemoryPosition(varName, ModbusData.HoldingRegisters[regAdr]), Programs.ProgramMemory.StoreContentType.Number);
                        continue;
                    }
                    else if (regAdr >= 456 && regAdr < 712)
                    {
                        // Writing any register of a block rebuilds the whole position variable
                        // from all 16 registers now in the table, including ones this request did
                        // not send.
                        int blockIdx = (regAdr - 456) / 16; // one block per 16 registers
                        string varName = string.Format("mb_pos_w{0}", blockIdx + 1);
                        int registerOffs = 456 + (0x10 * blockIdx); // 16 registers per block
                        // An existing variable is updated in place of its stored values. Otherwise
                        // a new position variable with this name is created.
                        Programs.MemoryPosition mpos = R.Memory.GetPositionVariable(varName);
                        if(mpos == null)
                        {
                            mpos = new Programs.MemoryPosition(varName, Programs.MemoryPosition.MemoryType.Position);
                        }
                        // The (short) cast reads each register as signed before scaling by 0.1, so
                        // 65526 becomes -10 and then -1.0.
                        mpos.Pos.axis[(int)axis.X] = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs];
                        mpos.Pos.axis[(int)axis.Y] = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 1];
                        mpos.Pos.axis[(int)axis.Z] = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 2];
                        mpos.Pos.axis[(int)axis.A4] = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 3];
                        mpos.Pos.axis[(int)axis.A5] = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 4];
                        mpos.Pos.axis[(int)axis.A6] = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 5];
                        mpos.Pos.axis[(int)axis.E1] = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 6];
                        mpos.Pos.axis[(int)axis.E2] = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 7];
                        mpos.Pos.axis[(int)axis.E3] = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 8];

                        mpos.Pos.mat[0, 3] = 0.1f * (short)ModbusData.HoldingRegisters[registerOffs + 9];
                        mpos.Pos.mat[1, 3] = 0.1f * (short)ModbusData.HoldingRegisters[registerOffs + 10];
                        mpos.Pos.mat[2, 3] = 0.1f * (short)ModbusData.HoldingRegisters[registerOffs + 11];

                        mpos.Pos.A = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 12];
                        mpos.Pos.B = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 13];
                        mpos.Pos.C = 0.1 * (short)ModbusData.HoldingRegisters[registerOffs + 14];
                        // Register 15 picks how the position is stored: 0 stores with
                        // PositionBoth, JOINT_TO_CARTESIAN stores with PositionJoint, and
                        // CARTESIAN_TO_JOINT stores with PositionCartesian.
                        PositionVariableConversion conversion = (PositionVariableConversion)ModbusData.HoldingRegisters[registerOffs + 15];
                        if ((ushort)conversion == 0)
                        {
                            // Any other value in register 15 matches none of these branches, and
                            // the variable is not stored.
                            R.Memory.Store(mpos, Programs.ProgramMemory.StoreContentType.PositionBoth);
                        }
                        else if (conversion == PositionVariableConversion.JOINT_TO_CARTESIAN)
                        {
                            R.Memory.Store(mpos, Programs.ProgramMemory.StoreContentType.PositionJoint);
                        }
                        else if (conversion == PositionVariableConversion.CARTESIAN_TO_JOINT)
                        {
                            R.Memory.Store(mpos, Programs.ProgramMemory.StoreContentType.PositionCartesian);
 
                        }
                        continue;
                    }
                    // Each case acts on values already placed in the table by the copy above.
                    switch (regAdr) // commands occupy one register to fit arbitrary input of the DIN block
                    {
                        case 332: // skip reading
                            // 332 is stored in the table but triggers no action.
                            continue;
                        case 440:
                            continue;
                        case 456:
                            continue;
                        // commands:
                        case 200:
                            // Bit k of register 200 sets global signal k. Registers 201..205 cover
                            // signals 16..95 in the same way, each on its own, so a write to one
                            // register changes only its 16 signals.
                            for (int k = 0; k < 16; k++)
                            {
                                GlobalSignalsSingleton.Instance.SetSignalState(k, (ModbusData.HoldingRegisters[200] >> k & 0x1) != 0);
                            }
                            break;
                        case 201:
                            for (int k = 0; k < 16; k++)
                            {
                                GlobalSignalsSingleton.Instance.SetSignalState(k + 16, (ModbusData.HoldingRegisters[201] >> k & 0x1) != 0);
                            }
                            break;
                        case 202:
                            for (int k = 0; k < 16; k++)
                            {
                                GlobalSignalsSingleton.Instance.SetSignalState(k + 32, (ModbusData.HoldingRegisters[202] >> k & 0x1) != 0);
                            }
                            break;
                        case 203:
                            for (int k = 0; k < 16; k++)
                            {
                                GlobalSignalsSingleton.Instance.SetSignalState(k + 48, (ModbusData.HoldingRegisters[203] >> k & 0x1) != 0);
                            }
                            break;
                        case 204:
                            for (int k = 0; k < 16; k++)
                            {
                                GlobalSignalsSingleton.Instance.SetSignalState(k + 64, (ModbusData.HoldingRegisters[204] >> k & 0x1) != 0);
                            }
                            break;
                        case 205:
                            for (int k = 0; k < 16; k++)
                            {
                                GlobalSignalsSingleton.Instance.SetSignalState(k + 80, (ModbusData.HoldingRegisters[205] >> k & 0x1) != 0);
                            }
                            break;

                        case 206:
                            // Only the low four bits of 206 are used, for signals 96..99. Matching
                            // the read side, there are 100 signals in all.
                            for (int k = 0; k < 4; k++)
                            {
                                GlobalSignalsSingleton.Instance.SetSignalState(k + 96, (ModbusData.HoldingRegisters[206] >> k & 0x1) != 0);
                            }
                            break;

                        case 207:
                            for (int k = 0; k < 16; k++)
                            {
                                // Bit k of register 207 drives manual digital output k. Registers
                                // 208..210 follow for outputs 16..63.
                                R.SetManualDOut(k, (ModbusData.HoldingRegisters[207] >> k & 0x1) != 0);
                            }
                            break;
                        case 208:
                            for (int k = 0; k < 16; k++)
                            {
                                R.SetManualDOut(k + 16, (ModbusData.HoldingRegisters[208] >> k & 0x1) != 0);
                            }
                            break;
                        case 209:
                            for (int k = 0; k < 16; k++)
                            {
                                R.SetManualDOut(k + 32, (ModbusData.HoldingRegisters[209] >> k & 0x1) != 0);
                            }
                            break;
                        case 210:
                            for (int k = 0; k < 16; k++)
                            {
                                R.SetManualDOut(k + 48, (ModbusData.HoldingRegisters[210] >> k & 0x1) != 0);
                            }
                            break;


                        case 187:
                            // The override is written in percent, as the robot holds it.
                            double newOverride = ModbusData.HoldingRegisters[(int)regAdr];
                            // The override is set and the project saved only when the value
                            // differs by more than 0.1 percent. Writing back the value just read,
                            // such as 75 for 75.0, causes no save.
                            if (Math.Abs(R.GetOverride() - newOverride) > 0.1)
                            {
                                R.SetOverride(newOverride);
                                SaveProject();
                            }
                            break;

                        case 188:
                            // Each write to 188 applies the motion mode, whether or not it
                            // changed.
                            R.SetMode(ToMotionType(ModbusData.HoldingRegisters[(int)regAdr]));
                            break;
                        // Encountering an address that doesn't support writing: the next loop should start here
                        case 130: // dont write back
                        case 136:
                        case 142:
                        case 154:
                        case 174:
                        case 178:
                            // Writes to the control block send nothing to the robot. After the i++
                            // the loop resumes at 180, which matches no case, and then reaches
                            // 181.
                            i = (179 - firstAddress);
                            break;

                        case 181:
                            // ToInt joins each low and high register pair, and the result is
                            // scaled by 0.1. For example, 125 in 181 and 0 in 182 gives 12.5.
                            double vx = 0.1 * ToInt(ModbusData.HoldingRegisters[181], ModbusData.HoldingRegisters[182]);
                            double vy = 0.1 * ToInt(ModbusData.HoldingRegisters[183], ModbusData.HoldingRegisters[184]);
                            double vz = 0.1 * ToInt(ModbusData.HoldingRegisters[185], ModbusData.HoldingRegisters[186]);
                            R.SetVelocities(vx, vy, vz);
                            // After the i++ the loop continues at 187.
                            i = (186 - firstAddress);
                            break;

                        case 260:
                            // Each write to 260 issues a command. Any value other than Running or
                            // Paused, including ones unknown to ToRunState, stops the program with
                            // reason USER.
                            switch (ToRunState(ModbusData.HoldingRegisters[(int)regAdr]))
                            {
                                case Programs.RunState.NotRunning:
                                    R.StopProgram(Programs.StopReason.USER);
                                    break;
                                case Programs.RunState.Running:
                                    R.StartProgram();
                                    break;
                                case Programs.RunState.Paused:
                                    R.PauseProgram(Programs.StopReason.USER);
                                    break;
                                default:
                                    R.StopProgram(Programs.StopReason.USER);
                                    break;
                            }
                            break;

                        case 261:
                            Programs.ReplayMode replayMode = ToReplayMode(ModbusData.HoldingRegisters[(int)regAdr]);
                            // The replay mode is set and the project saved only on a change, so
                            // repeated writes of the same value do not cause saves.
                            if (R.Ipo.ReplayMode != replayMode)
                            {
                                R.Ipo.ReplayMode = replayMode;
                                SaveProject();
                            }
                            break;
                        case 267:
                            // The name is decoded from all 32 registers. An empty name is ignored,
                            // and a name containing ':' is rejected, so drive-qualified paths
                            // cannot be given.
                            string nameProg = StringFromRegisters(ModbusData.HoldingRegisters, 267, 32);
                            if (nameProg.Length > 0 && !nameProg.Contains(":")) // don't allow file specifications with path
                            {
                                // The file must lie inside the Programs folder of the data
                                // directory and exist. IsInsideFolder rejects names such as "../x"
                                // that would resolve outside it.
                                string programDir = System.IO.Path.Combine(Blackboard.Instance.DataDirectory, "Programs");
                                string fileNameProg = System.IO.Path.Combine(programDir, nameProg);
                                if (IsInsideFolder(programDir, fileNameProg) && System.IO.File.Exists(fileNameProg))
                                {
                                    // Any loaded programs are removed before the new file is read
                                    // into slot 0, and the project is saved so the selection
                                    // persists.
                                    R.Ipo.RemoveAllPrograms();
                                    // ReadProgram takes a six-element array by reference. Its
                                    // content is not used here.
                                    double[] dummy = new double[6];
                                    R.Ipo.ReadProgram(0, fileNameProg, ref dummy, true);
                                    SaveProject();
 
                                }
                                else
                                {
                                    log.ErrorFormat(App.LoadString("MBDS_ProgramFileDoesNotExist"), fileNameProg);
                                }
                            }
                            // After the i++ the loop resumes at 299, so a single write request can
                            // set both program names.
                            i = (298 - firstAddress);
                            break;
                        case 299:
                            // Same checks and loading as for 267, but for the logic program in the
                            // second interpolator, Ipo2.
                            string namePLC = StringFromRegisters(ModbusData.HoldingRegisters, 299, 32);
                            if (namePLC.Length > 0 && !namePLC.Contains(":")) // don't allow file specifications with path
                            {
                                string programDirPLC = System.IO.Path.Combine(Blackboard.Instance.DataDirectory, "Programs");
                                string fileNamePLC = System.IO.Path.Combine(programDirPLC, namePLC);
                                if (IsInsideFolder(programDirPLC, fileNamePLC) && System.IO.File.Exists(fileNamePLC))
                                {
                                    R.Ipo2.RemoveAllPrograms();
                                    double[] dummy = new double[6];
                                    R.Ipo2.ReadProgram(0, fileNamePLC, ref dummy, true);
                                    SaveProject();
                                }
                                else
                                {
                                    log.ErrorFormat(App.LoadString("MBDS_LogicProgramFileDoesNotExist"), fileNamePLC);
                                }
                            }
                            // After the i++ the loop resumes at 331.
                            i = (330 - firstAddress);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure stops interpretation of the rest of the request. Registers already
                // copied into the table keep their new values.
                log.ErrorFormat(App.LoadString("MBDS_ErrRegisterWrite"), e.Message);
            }
        }
    }
}
