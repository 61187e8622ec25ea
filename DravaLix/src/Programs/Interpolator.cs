/*
 * Runs robot programs one control cycle at a time and loads them from XML files into linked
 * command graphs. Slot 0 of the program list is the main program, Sub commands load further files
 * into more slots, and commands point to each other through Successor links. Each GetNextPosition
 * call runs the command at nextPosNr in ActiveProgram, either directly for logic commands or by
 * sampling a path that PreparePath plans over several motion commands. HandleResult then turns the
 * returned code into the next index, a subprogram jump or return, a restart or a stop. nextPosNr,
 * ActiveProgram, lastCmdPathGen, pgTime and the path generator's flagPathAvailable are the state
 * these methods share and reset together. A program must be loaded, or built with the Add and Move
 * methods, before StartInterpolation, and InitJointMaxValues reads the joint count that Init sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Programs
{
	/// <summary>
	/// Summary description for Interpolator.
	/// </summary>
	public class Interpolator
	{
		const int ProgramCountMax = 200; //prevent too many nested programs
		/// <summary>
		/// Counts Sub elements read since the last Init or RemoveAllPrograms, across the main
		/// program and all nested loads; it is never decremented, so it limits the total number of
		/// Sub commands, not only the nesting depth.
		/// </summary>
		int ProgramStackSize = 0;
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// In Repeat mode a run shorter than this is stretched: HandleResult stores the missing
		/// time in m_ReplayDelayCnt, e.g. a run of 200 ms gives a delay of 300 ms before the
		/// restart.
		/// </summary>
		static readonly TimeSpan MyMinimumExecutionTime = TimeSpan.FromMilliseconds(500);

		/// <summary>
		/// Each of these is raised with no arguments after the matching value has actually changed;
		/// handlers read the new value back through the properties, on the thread that caused the
		/// change.
		/// </summary>
		public event DataTypes.ChangedHandler ReplayModeChanged;
		public event DataTypes.ChangedHandler ActiveProgramChanged;
		public event DataTypes.ChangedHandler ProgramListChanged;
		public event DataTypes.ChangedHandler RunStateChanged;
		public event DataTypes.ChangedHandler CurrentCommandNrChanged;
		public event DataTypes.ChangedHandler CommandListChanged;

		/// <summary>
		/// Raised with the variable name; in this class only the private forwarders below raise
		/// them.
		/// </summary>
		public event VariableUpdateHandler VariableChanged;
		public event VariableUpdateHandler VariableRemoved;
		public event VariableUpdateHandler VariableAdded;

		/// <summary>
		/// Slot 0 is the main program, further slots hold subprograms loaded for Sub commands, and
		/// a subprogram's slot number is what a command encodes in a jump result. The list never
		/// stays empty: construction and RemoveAllPrograms both put in a placeholder named "n/a",
		/// so Program(0) is always valid.
		/// </summary>
		List<RobotProgram> m_Programs;

		/// <summary>
		/// Kind of interpolator: Motion runs the robot program (Ipo), Logic the logic program
		/// (Ipo2) and Single the single moves requested from Modbus (Ipo3).
		/// </summary>
		public enum IpoType
		{
			Motion,
			Logic,
			Single
		}

		/// <summary>
		/// kind of this interpolator, set by the robot that owns it
		/// </summary>
		public IpoType Type = IpoType.Motion;

		/// <summary>
		/// why the last run ended
		/// </summary>
		public StopReason LastStopReason { get; private set; } = StopReason.USER;

		/// <summary>
		/// duration of the last completed run of the main program
		/// </summary>
		public TimeSpan LastProgramDuration { get; private set; } = TimeSpan.Zero;

		/// <summary>
		/// number of loaded programs without the empty placeholder program
		/// </summary>
		public int CountProgramsNoDummy
		{
			get
			{
				int cnt = 0;
				for (int i = 0; i < m_Programs.Count; i++)
				{
					// A program counts when it came from a file or has commands, so the
					// placeholder is skipped only while it is empty; after AddLin and the like it
					// counts too.
					if (m_Programs[i].fileName != "n/a" || m_Programs[i].CountCommands > 0) cnt++;
				}
				return cnt;
			}
		}

		/// <summary>
		/// true when the main program holds commands
		/// </summary>
		public bool IsProgramLoaded
		{
			// Only slot 0 is checked; loaded subprograms alone do not make this true.
			get { return m_Programs.Count > 0 && m_Programs[0].CountCommands > 0; }
		}

		/// <summary>
		/// file name (without folder) of the main program, "" when none was loaded from a file
		/// </summary>
		public string MainProgramName
		{
			// programName is set only when ReadProgramDoWork creates a slot, so the placeholder
			// gives "".
			get { return (m_Programs.Count > 0 && m_Programs[0].programName != null) ? m_Programs[0].programName : ""; }
		}

		/// <summary>
		/// replay mode; setting it is the same as SetReplayMode
		/// </summary>
		public ReplayMode ReplayMode
		{
			get { return playMode; }
			set { SetReplayMode(value); }
		}

		/// <summary>
		/// Plain list indexing: an index outside 0..CountPrograms-1 throws
		/// ArgumentOutOfRangeException, which GetNextPosition catches and turns into an error stop.
		/// </summary>
		public RobotProgram Program(int programNr)
		{
			return m_Programs[programNr];
		}

		int m_ActiveProgram;
		public int ActiveProgram
		{
			get	{	return m_ActiveProgram;	}
			set
			{
				// The event fires only on a real change; HandleResult sets this on every jump into
				// or back from a subprogram, so listeners see each switch.
				if (m_ActiveProgram != value)
				{
					m_ActiveProgram = value;
					if (ActiveProgramChanged != null)
					{
						ActiveProgramChanged();
					}
				}
			}
		}

		/// <summary>
		/// The program running flag, the status LED and the program start count belong to the
		/// robot program; the logic and single move interpolators leave them alone.
		/// </summary>
		void SetProgramRunningFlag(bool running)
		{
			if (Type == IpoType.Motion) DataTypes.Blackboard.Instance.flagProgramRunning = running;
		}

		void SetStatusLED(DataTypes.LEDState state)
		{
			if (Type == IpoType.Motion) DataTypes.ComCentral.Instance.StatusLED = state;
		}

		/// <summary>
		/// Called on each full start and on each restart in Repeat mode but not on a resume, so the
		/// counter counts runs.
		/// </summary>
		void CountProgramStart()
		{
			if (Type == IpoType.Motion) DataTypes.Blackboard.Instance.IncreaseSystemVariables((int)DataTypes.Blackboard.SystemVarIdx.PROGRAM_START_CNT, 1);
		}

		public int CountPrograms
		{
			get	{	return m_Programs.Count;	}
		}

		RunState m_RunState;
		public RunState RunState
		{
			get	{	return m_RunState;	}
		}
		/// <summary>
		/// RunState has no public setter; every change goes through here and fires RunStateChanged
		/// only when the value differs, so stopping a stopped run raises nothing.
		/// </summary>
		void SetRunState(RunState state)
		{
			if (state != m_RunState)
			{
				m_RunState = state;
				if (RunStateChanged != null)
				{
					RunStateChanged();
				}
			}
		}

		int m_CurrentCommandNr;
		/// <summary>
		/// A published copy of nextPosNr, updated once per GetNextPosition call; setting it only
		/// notifies listeners and does not move execution, which follows nextPosNr.
		/// </summary>
		public int CurrentCommandNr
		{
			get		{	return m_CurrentCommandNr;	}
			set
			{
				if (m_CurrentCommandNr != value)
				{
					m_CurrentCommandNr = value;
					if (CurrentCommandNrChanged != null)
					{
						CurrentCommandNrChanged();
					}
				}
			}
		}


        /// <summary>
        /// Start of the current run, used for LastProgramDuration and the Repeat minimum time;
        /// GetNextPosition keeps moving it forward while a Repeat delay runs, so the delay is not
        /// counted in the next run.
        /// </summary>
        DateTime MyLastProgramStart = DateTime.Now;
        /// <summary>
        /// Replaced by the kinematic's axis count in Init; InitJointMaxValues and the commands
        /// built here use it.
        /// </summary>
        public int nrOfJoints = 6;
		public string RobotType = "n/a";
        public string RobotName;
		public string ipoName = "";

		DataTypes.RobotState currAngles = new DataTypes.RobotState();

		DataTypes.RobotState nextAngles = new DataTypes.RobotState();
		double[] deltaAngles = new double[6];

		/// <summary>
		/// Nine entries: six joints, index 6 in mm/s as set in the constructor, and two more axes;
		/// every loaded command gets a copy.
		/// </summary>
		double[] jointMaxVelocities;
		double cartMaxVelocity;
		double[] jointMaxAccelerations;

		/// <summary>
		/// Time scale kept in 0..5 by SetTimeScale; 1.0 advances the planned path by the same time
		/// as the call interval, 0.3 by 30 percent of it.
		/// </summary>
		double ovr = 0.3;

		DateTime lastTime, nowTime;
		TimeSpan diffTime;
		/// <summary>
		/// stepsCurrentRun counts GetNextPosition calls past the Repeat delay, paused calls
		/// included; at the end of the main program it moves to stepsLastCompleteRun for
		/// GetProgramDuration.
		/// </summary>
		int stepsCurrentRun, stepsLastCompleteRun;
		/// <summary>
		/// Suppresses the error dialogs only; errors are still logged.
		/// </summary>
		public bool flagReallySilent = false;

		public DataTypes.Vector3 sensorOffset = new DataTypes.Vector3();

        int m_RobotNr;
		/// <summary>
		/// Index of the command to run next inside ActiveProgram; this, not CurrentCommandNr,
		/// drives execution.
		/// </summary>
		int nextPosNr;
        /// <summary>
        /// Number of Linear elements still owed to the last Circ while reading: set to 2 by Circ
        /// and counted down by each Linear that follows.
        /// </summary>
        int flagCircDefinition;
        ReplayMode playMode;

		/// <summary>
		/// Parallel queues consumed front first by readThreadFunc: the file name and the silent
		/// flag of each pending load; threadPNr is the slot for the next one and grows by one per
		/// load.
		/// </summary>
		readonly List<string> threadFNList = new List<string>();
        readonly List<int> threadPNrList = new List<int>();
        readonly List<bool> threadSilentList = new List<bool>();
		int threadPNr;

		/// <summary>
		/// -1 means no path is prepared, which makes GetNextPosition plan one at the next motion
		/// command.
		/// </summary>
		int lastCmdPathGen = -1; //last interpolation command where path generator is prepared for
		public delegate void ExtTargetCallback(int res, string msg);
        /// <summary>
        /// Called with 0 when the main program ends outside Repeat mode, and with 1 when
        /// interpolation fails.
        /// </summary>
        public ExtTargetCallback mExtTargetCallback;


		/// <summary>
		/// Kind chosen in the constructor from the blackboard; Init and InitJointMaxValues hand it
		/// the kinematic and the limits.
		/// </summary>
		PathGenerator pg; //path generator object
		/// <summary>
		/// Position in the current planned path; it restarts at 0 whenever a path is planned or
		/// dropped.
		/// </summary>
		long pgTime; //in microseconds

		public Interpolator(int robotNr)
		{
			m_RobotNr = robotNr;

			m_Programs = new List<RobotProgram>();
			// The placeholder keeps Program(0) usable before any file is read.
			RobotProgram first = new RobotProgram();
			first.fileName = "n/a";
			first.CommandListChanged += new DataTypes.ChangedHandler(OnCommandListChanged);
			m_Programs.Add(first);
			// No handler can be attached while the constructor runs, so this check finds the event
			// empty here.
			if (ProgramListChanged != null)
			{
				ProgramListChanged();
			}

			SetRunState(Programs.RunState.NotRunning);

			CurrentCommandNr = 0;
			ActiveProgram = 0;

			// Defaults for all nine axes until InitJointMaxValues overwrites the first nrOfJoints
			// entries; the rest keep these values.
			jointMaxVelocities = new double[9];
			jointMaxVelocities[0] = 90;
			jointMaxVelocities[1] = 90;
			jointMaxVelocities[2] = 90;
			jointMaxVelocities[3] = 90;
			jointMaxVelocities[4] = 90;
			jointMaxVelocities[5] = 90;
			jointMaxVelocities[6] = 500; //mm/s
			jointMaxVelocities[7] = 90;
			jointMaxVelocities[8] = 90;

			jointMaxAccelerations = new double[9];
			jointMaxAccelerations[0] = 100;
			jointMaxAccelerations[1] = 100;
			jointMaxAccelerations[2] = 100;
			jointMaxAccelerations[3] = 100;
			jointMaxAccelerations[4] = 100;
			jointMaxAccelerations[5] = 100;
			jointMaxAccelerations[6] = 100;
			jointMaxAccelerations[7] = 100;
			jointMaxAccelerations[8] = 100;

			// Only "02Linear" selects the linear generator; "01Joint" and every other value give
			// the joint generator. lookAhead limits how many commands PreparePath plans into one
			// path.
			string pgtype = DataTypes.Blackboard.Instance.pathGeneratorType;
			if (pgtype == "01Joint")
			{
				pg = new PathGenerator01Joint();			
			}
			else if (pgtype == "02Linear")
			{
                pg = new PathGenerator02Linear();
			}
			else
			{
				pg = new PathGenerator01Joint();
			}
            pg.lookAhead = DataTypes.Blackboard.Instance.pathGeneratorLookAhead;
		}

		/// <summary>
		/// The forwarders null-check the event, so with no subscriber a change is simply dropped.
		/// </summary>
		void OnVariableRemoved(string variableName)
		{
			if (VariableRemoved != null)
			{
				VariableRemoved(variableName);
			}
		}

		void OnVariableChanged(string variableName)
		{
			if (VariableChanged != null)
			{
				VariableChanged(variableName);
			}
		}

		void OnVariableAdded(string variableName)
		{
			if (VariableAdded != null)
			{
				VariableAdded(variableName);
			}
		}

		/// <summary>
		/// Every program's own CommandListChanged is routed here, so one subscription on the
		/// interpolator hears edits in any loaded program.
		/// </summary>
		void OnCommandListChanged()
		{
			if (CommandListChanged != null)
			{
				CommandListChanged();
			}
		}


		/// <summary>
		/// inits kinematic and name of interpolated robot
		/// </summary>
		/// <param name="name">name of the robot</param>
		/// <param name="type">robot type</param>
		/// <param name="kin">Robot kinematic instance</param>
        public void Init(string name, string type, Kinematic.RobotKinematic kin)
		{
			// Sets the joint count and the path generator's kinematic and restarts the Sub limit
			// count; InitJointMaxValues reads nrOfJoints, so Init comes first.
			RobotName = name;
			RobotType = type;
			nrOfJoints = kin.nrOfAxis;
            pg.kin = kin;
            ProgramStackSize = 0;
		}

		/// <summary>
		/// INITS MAXIMAL VELOCITY OF THE JOINTS, TO BE CALLED ONCE BEFORE PROGRAM START
		/// </summary>
		/// <param name="jmaxv">Joint Max Velocity</param>
		/// <param name="jmaxa">Joint Max Accel</param>
		/// <param name="cartMax">max cartesian velocity</param>
		public void InitJointMaxValues(double[] jmaxv, double[] jmaxa, double cartMax)
		{
			// Only the first nrOfJoints entries are copied, 6 before Init, so both arrays need at
			// least that many; the path generator gets the arrays as passed, while entries past
			// nrOfJoints keep the constructor defaults here.
			for(int i=0; i<nrOfJoints; i++)
			{
				jointMaxVelocities[i] = jmaxv[i];
				jointMaxAccelerations[i] = jmaxa[i];
			}
			cartMaxVelocity = cartMax;

            pg.InitVelAcc(jmaxv, jmaxa);
		}

		~Interpolator()
		{
		}

		public virtual void Dispose()
		{

		}

		/// <summary>
		/// switch between different replay modes.
		/// </summary>
		/// <param name="m"></param>
		public void SetReplayMode( ReplayMode m )
		{
            // The event fires only on a change, but the log line below is written on every call,
            // also when the mode stays the same.
            if (m != playMode)
            {
                playMode = m;
                if (ReplayModeChanged != null)
                {
                    ReplayModeChanged();
                }
            }
            if (m == ReplayMode.Single)
            {
                log.InfoFormat("{0}Program repeat set to \"Single\"", ipoName);
            }
            else if (m == ReplayMode.Repeat)
            {
                log.InfoFormat("{0}Program repeat set to \"Repeat\"", ipoName);
            }
            else if (m == ReplayMode.Step)
            {
                log.InfoFormat("{0}Program repeat set to \"Step\"", ipoName);
            }
		}

		public ReplayMode GetReplayMode()
		{
			return playMode;
		}

        //delay counter
        int m_ReplayDelayCnt;

		/// <summary>
		/// Main function. Called cyclically to get the new robot angles of the next program point
		/// </summary>
		/// <param name="dt">difference time between two calls in milliseconds</param>
		/// <param name="cp">hold the new angles in this variable</param>
		/// <returns></returns>
		public int GetNextPosition(int dt, ref DataTypes.RobotState cp)
		{
            // Returns -1 when it did nothing (Repeat delay or pause) and 0 otherwise, also after
            // an error. While the Repeat delay runs the interval is counted down, e.g. 300 ms at
            // dt 10 takes 30 calls, and cp is left unchanged.
            if (m_ReplayDelayCnt > 0)
            {
                m_ReplayDelayCnt -= dt;
                MyLastProgramStart = DateTime.Now;
                return -1;
            }

            // Counted before the pause check, so paused cycles add to the run time.
            stepsCurrentRun++;
			// dt is whole milliseconds and also sets the step length GetProgramDuration uses.
			this.diffTime = new TimeSpan(0, 0, 0, 0, dt);

			int result = -2;
			try
			{
				if (RunState == RunState.Paused) return -1; //do nothing while paused                 
                CommandType ctype = Program(ActiveProgram).Command(nextPosNr).cmdType;
                // Logic commands run through their own Interpolate; the loop body runs once, so at
                // most one logic command is executed per call, and its result goes straight to
                // HandleResult.
                if (ctype == CommandType.cmdTypeLogic)
                {
                    for (int x = 0; x < 1; x++)
                    {
                        lastCmdPathGen = nextPosNr;
                        result = Program(ActiveProgram).Command(nextPosNr).Interpolate(diffTime, ovr, ref cp, playMode);
                        HandleResult(result);
                        ctype = Program(ActiveProgram).Command(nextPosNr).cmdType;
                        if (ctype != CommandType.cmdTypeLogic) break;
                    }
                }
                else
                {
                    // For motion commands InterpolateLogic runs first; -1 from it lets the path
                    // generator produce the pose, anything else is handled as a normal result
                    // without sampling the path.
                    result = Program(ActiveProgram).Command(nextPosNr).InterpolateLogic(diffTime, ovr, ref cp, playMode);

                    if (result == -1 && pg.flagPathAvailable)
                    {
                        int pathCommandNr = -1;
                        // The generator writes the joint values into cp.axis and reports which
                        // command of the planned path this time belongs to, so nextPosNr moves
                        // along the path, and lastCmdPathGen with it so the replanning check below
                        // stays quiet inside the path.
                        result =   pg.GetJointPosition(pgTime, ref cp.axis, ref pathCommandNr);
                        nextPosNr = pathCommandNr;
                        lastCmdPathGen = pathCommandNr;

                        // Path time advances in microseconds; (long)(1000 * ovr) is truncated
                        // first, so ovr 0.3 and dt 10 add 300 * 10 = 3000, 3 ms of path per 10 ms
                        // call, and an ovr below 0.001 adds nothing.
                        pgTime += (long) (1000.0 * ovr) * dt;                 
                    }
                    // -1 from the path generator leaves nextPosNr and the run state unchanged in
                    // HandleResult.
                    HandleResult(result);
                }
                     
          		CurrentCommandNr = nextPosNr;

                ctype = Program(ActiveProgram).Command(nextPosNr).cmdType;
                // A new path is planned only when execution has moved to a motion command that the
                // path generator was not yet prepared for. Planning on every call would restart
                // pgTime at 0 and freeze the motion. It is planned also when this call paused the
                // run (Step mode), so that the next Play runs the next command, not the old path.
                if (nextPosNr != lastCmdPathGen && ctype != CommandType.cmdTypeLogic)
                {
                    PreparePath(cp);
                }

				return 0;
			}
			catch(Exception exc)
			{
				LastStopReason = StopReason.ERROR;
				SetRunState( RunState.NotRunning );
				SetProgramRunningFlag(false);
				string sss = ipoName + "Interpolator Error: " + exc.Message;
				if(mExtTargetCallback != null) mExtTargetCallback(1, "IPO: Error");
				log.ErrorFormat(sss);
				if(!flagReallySilent)
					DataTypes.ComCentral.ShowErrorMessage(sss, "Interpolation error");
			}
			return 0;
		}

        public void PreparePath(DataTypes.RobotState cp)
        {
            //now prepare some commands in advance for the path generator                             
            int pgCounter = 0;
            // Marks nextPosNr as planned so GetNextPosition does not plan it again on the next
            // call.
            lastCmdPathGen = nextPosNr;
            int nr = nextPosNr;
            Command c = Program(ActiveProgram).Command(nr);
            int succ = c.Successor;

            // The first command starts from the current pose cp; further commands are chained from
            // there.
            pg.SetFirstCmd(c, cp, nr, succ);

            pgCounter++;
            // Commands are appended while fewer than lookAhead are planned and a successor exists;
            // succ > 0 also stops at a jump back to command 0, and -2 marks the end. Example:
            // lookAhead 3 and motion commands 4, 5, 6, 7 each with smoothness above 0 give a path
            // of 4, 5 and 6.
            while (pgCounter < pg.lookAhead && succ > 0)
            {
                // In Step mode each path holds one command, so motion does not run past the
                // command after which the run pauses.
                if (playMode == ReplayMode.Step)
                {
                    break;
                }

                float pg_smooth = Program(ActiveProgram).Command(nr).smoothness;

                // Chaining stops before a logic command and after a command with zero smoothness,
                // which must then be reached on its own.
                if (Program(ActiveProgram).Command(succ).cmdType == CommandType.cmdTypeLogic ||
                        !(pg_smooth > 0))
                {
                    break;
                }
                nr = succ;
                c = Program(ActiveProgram).Command(nr);
                succ = c.Successor;
                pg.SetNextCmd(c, nr, succ);
                pgCounter++;    
            }

            //***** PATH GENERATOR CALL *****
            pg.ComputePath(cp);
            // GetJointPosition samples the new path from its start.
            pgTime = 0;            

        }

		/// <summary>
		/// evaluates the result of a command interpolation
		/// </summary>
		/// <param name="result"></param>
		public void HandleResult(int result)
		{
			// Codes: 0 or more is the next command index, -1 nothing to do, -2 end of the current
			// program, below -10 a jump to a subprogram; -3 to -10 are left untouched here.
			if(result >= 0)
			{
				nextPosNr = result;
				
                // In Step mode every finished command pauses the run with REPLAY_STEP.
                if(playMode == ReplayMode.Step)
				{
					LastStopReason = StopReason.REPLAY_STEP;
					SetRunState( RunState.Paused );
					SetProgramRunningFlag(false);
				}
			}

            // End of a subprogram: execution goes on at the command after its Sub in the parent,
            // and the path is dropped so the parent replans. It loops because that command number
            // is itself -2 when the Sub was the parent's last command, so several levels may
            // unwind in one call.
            while (result == -2 && ActiveProgram != 0) {
                string ss = "--- Jump back with " + result.ToString() + " from prog " + ActiveProgram.ToString();

                //this was the last command of subprogram, so proceed in the program, that called the subprogram
                nextPosNr = Program(ActiveProgram).parentCmdNr;
                ActiveProgram = Program(ActiveProgram).parent;

                result = nextPosNr;
                pgTime = 0;
                pg.flagPathAvailable = false;
                lastCmdPathGen = -1;

                ss += (" - Proceed in " + ActiveProgram.ToString() + " command " + nextPosNr.ToString());
            }

            // End of the main program: the run is timed and the step counters roll over; in Repeat
            // mode the program restarts at command 0, every other mode stops here.
            if (result == -2 && ActiveProgram == 0)
            {
                //this was the last command of the main program -> repeat mode
                nextPosNr = 0;
                LastProgramDuration = DateTime.Now.Subtract(this.MyLastProgramStart);
                stepsLastCompleteRun = stepsCurrentRun;
                stepsCurrentRun = 0;
                pgTime = 0;
                pg.flagPathAvailable = false;
                lastCmdPathGen = -1;
                if (playMode != ReplayMode.Repeat)
                {
                    // -2 ... interpolation done, end reached
                    LastStopReason = StopReason.PROGRAM;
                    SetRunState(RunState.NotRunning);
                    SetProgramRunningFlag(false);
                    SetStatusLED(DataTypes.LEDState.GreenBlinking);
                    if (mExtTargetCallback != null) mExtTargetCallback(0, "IPO: Program done");
                    log.InfoFormat("{0}Program done (test)", ipoName);

                }
                else
                {

                    // A run shorter than MyMinimumExecutionTime sets m_ReplayDelayCnt to the rest:
                    // 200 ms elapsed gives 300, which GetNextPosition waits out before command 0
                    // runs.
                    TimeSpan enlapsed = DateTime.Now.Subtract(this.MyLastProgramStart);
                    if (enlapsed < MyMinimumExecutionTime) { this.m_ReplayDelayCnt = (int)MyMinimumExecutionTime.Subtract(enlapsed).TotalMilliseconds; }
                    MyLastProgramStart = DateTime.Now;


                    CountProgramStart();
                    log.InfoFormat("{0}Program restart", ipoName);
                }
            }
            if (result < -10)
            {
                //prepare jump to subprogram
                int progNr = -(result + 10);       //minus 10, cause first 10 numbers are reserved for gripper commands

                // Example: -13 jumps to slot 3 and -11 to slot 1; -10 is not below -10, so slot 0
                // can never be a target.
                RobotProgram progTemp = Program(progNr);
                progTemp.parent = this.ActiveProgram;
                // nextPosNr still points at the Sub command, because negative results do not
                // change it, so its Successor is where the parent resumes.
                progTemp.parentCmdNr = Program(this.ActiveProgram).Command(nextPosNr).Successor;

                m_Programs[progNr] = progTemp;
                if (ProgramListChanged != null)
                {
                    ProgramListChanged();
                }

                // The subprogram starts at its command 0 with no path, so its first motion command
                // is planned anew.
                ActiveProgram = progNr;
                nextPosNr = 0;

                pgTime = 0;                
                pg.flagPathAvailable = false;
                lastCmdPathGen = -1;
            }

        }

		/// <summary>
		/// check, if a program is running
		/// </summary>
		/// <returns>true if running</returns>
		public bool IsRunning()
		{
			return (RunState == RunState.Running);
		}


        public bool IsRunning(ref string progName, ref int nr, ref int cnt)
        {
            // The file name is cut at the last backslash; the placeholder gives "n/a".
            string[] strA = Program(ActiveProgram).fileName.Split("\\".ToCharArray());
            progName = strA[strA.Length - 1]; //just get the file name
            nr = nextPosNr;
            cnt = CountPrograms;
            return (RunState == RunState.Running);
        }

		public void SetStartIndex(int nr)
		{
			// Only a stopped interpolator takes a start index, and only one inside the main
			// program.
			if(this.RunState == RunState.Running || this.RunState == RunState.Paused)
			{
				log.Error("Interpolator: Cannot set start command while running a program.");
				return;
			}
			if(nr < 0 || nr >= Program(0).CountCommands)
			{
				log.Error("Interpolator: Requested start index is bigger than command number.");
				return;
			}
			// StartInterpolation keeps nextPosNr, so the next run begins at nr.
			ActiveProgram = 0;
			nextPosNr = nr;
		}

		public void RemoveAllPrograms()
		{
			SetRunState(RunState.NotRunning);
			this.ProgramStackSize = 0;
			CurrentCommandNr = 0;
			ActiveProgram = 0;

			// Handlers are removed by an equal delegate (same method and target), which detaches
			// the ones added by this class.
			for (int i = 0; i < m_Programs.Count; i++)
			{
				m_Programs[i].CommandListChanged -= new DataTypes.ChangedHandler(OnCommandListChanged);
			}
			m_Programs.Clear();
			// The robot's variables are cleared along with the programs.
			Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory.Clear();

			// A new placeholder keeps Program(0) valid.
			RobotProgram first = new RobotProgram();
			first.fileName = "n/a";
			first.CommandListChanged += new DataTypes.ChangedHandler(OnCommandListChanged);
			m_Programs.Add(first);

			if (ProgramListChanged != null)
			{
				ProgramListChanged();
			}
		}

		private static void readThreadFunc(object Context)
		{
			// Thread entry point; Context must be the Interpolator whose queues are read.
			Interpolator ci = (Interpolator)Context;
			//handle each program passed to function
			try
			{
				// Entries are taken in order and loaded into consecutive slots from threadPNr; an
				// exception ends the loop and leaves the remaining entries queued.
				while (ci.threadFNList.Count > 0)
				{
					log.InfoFormat("Programs to load: {0}", ci.threadFNList.Count);
					String arg_fn = ci.threadFNList[0];
					ci.threadFNList.RemoveAt(0);
					int arg_pNr = ci.threadPNr;
					ci.threadPNr++;
					bool arg_silent = ci.threadSilentList[0];
					ci.threadSilentList.RemoveAt(0);
					//load program
					ci.flagNowLoadingProgram = true;
					ci.ReadProgramDoWork(arg_pNr, arg_fn, arg_silent);
					ci.flagNowLoadingProgram = false;
				}
			}
			catch (Exception exc)
			{
				ci.flagNowLoadingProgram = false;
				DataTypes.ComCentral.ShowErrorMessage("Cannot Read Programs!\n(" + exc.Message + ")", "Read Error");
			}
		}

		public bool flagNowLoadingProgram = false;

		public void ReadProgram(int pNr, string fn, ref double[] bbox, bool silent)
		{
			// Runs the load synchronously on the calling thread.
			ReadProgramDoWork(pNr, fn, silent);
		}

		/// <summary>
		/// Returns the slot used, or -1 when a nested subprogram load failed. A refused header
		/// check returns without touching the program list; a failed read removes all programs.
		/// </summary>
		public int ReadProgramDoWork(int pNr, string fn, bool silent)
		{
            // A relative name resolves against the process's current directory, and the full path
            // is what gets stored and opened.
            fn = System.IO.Path.GetFullPath(fn);            

            bool flagHeader = false;
			int MAXLINES = 2500;

            //reset values for command parser, especially needed for circs (flagCircDefinition)
            flagCircDefinition = 0;

            //header information to be compared with actual hardware
            string ProgramName = "";
            string ProgramType = "";
            string ProgramGripperType = "";

            //set to true if name matches actual name
            bool ProgramNameIsOK = false;
            //set to true if type matches actual type
            bool ProgramTypeIsOK = false;                                             
            bool ProgramGripperIsOK = false;

            string RName = "na";  //robot name
            string RPluginFileName = "na";  //robot plugin file name
            string RType = "na";  //
            string RGripperType = "na";  //
            // The file's header is compared with the active robot's name, type and gripper.
            DataTypes.Blackboard.Instance.GetNameAndType( DataTypes.Blackboard.Instance.ActiveRobot, ref RName, ref RPluginFileName, ref RType );
            DataTypes.Blackboard.Instance.GetGripperType( DataTypes.Blackboard.Instance.ActiveRobot, ref RGripperType );
            
			try
			{
				log.Info("");
				log.InfoFormat("{0}Reading program header {1}", ipoName, fn);
				//open file
				using(XmlTextReader reader = new XmlTextReader(fn))
				{
					reader.XmlResolver = null;
					reader.MoveToContent();

					//read header file: check name/robottype
					while(reader.Read() == true)
					{
						if(reader.NodeType == XmlNodeType.Element && reader.Name == "Header" )
						{
							ProgramName = reader.GetAttribute("RobotName");
							ProgramType = reader.GetAttribute("RobotType");
							ProgramGripperType = reader.GetAttribute("GripperType");
    
                            // A header without RobotType skips the check; continue keeps reading
                            // in case another Header follows.
                            if (ProgramType == null)
                            {
                                log.Info("Program without name/type/gripper information - skipping consistency test.");
                                continue;
                            }
                            else
                            {
                                // All three must match exactly; otherwise the user decides, and an
                                // abort returns pNr with the existing program unchanged.
                                if (ProgramName == RName) ProgramNameIsOK = true;
                                if (ProgramType == RType) ProgramTypeIsOK = true;
                                if (ProgramGripperType == RGripperType) ProgramGripperIsOK = true;                                				                                

                                if (ProgramNameIsOK && ProgramTypeIsOK && ProgramGripperIsOK)
                                {
                                    //we are cool to continue
                                    log.InfoFormat("Consistency check passed: robot name: \"{0}\", robot type: \"{1}\", gripper type: \"{2}\"", ProgramName, ProgramType, ProgramGripperType);
                                    break;
                                }
                                else
                                {
                                    string systemInfo =  "name=\"" + RName + "\", type=\"" + RType + "\"  gripper=\"" + RGripperType + "\"";
                                    string programInfo = "name=\"" + ProgramName + "\" type=\"" + ProgramType + "\"  gripper=\"" + ProgramGripperType + "\"";

                                    log.InfoFormat("");
                                    log.InfoFormat("Consistency check not passed: ");
                                    log.InfoFormat("System data:  {0}", systemInfo);
                                    log.InfoFormat("Program data: {0}", programInfo);

                                    if (AbortInconsistentProgramLoad(RName, ProgramName, RType, ProgramType, RGripperType, ProgramGripperType, fn))
                                    {
                                        //abort program load
                                        log.InfoFormat("");
                                        reader.Close();
                                        return pNr;
                                    }
                                    else
                                    {
                                        //user chose to load program anyways
                                        log.InfoFormat("");
                                        log.InfoFormat("User chose to proceed");

                                        break;
                                    }
                                }                                
                            }
						}
					}	//while read
					reader.Close();
				}
				//end of header parsing
			}
			catch(Exception)
			{
				log.ErrorFormat("Cannot read header of file {0}, cannot check consistency!", fn);
			}

            
            //save filename and program name
			string[] tmp = fn.Split("\\".ToCharArray());
            int tmp_pos = tmp.Length - 1;            
			string tmp_pname = tmp[tmp_pos];

            //search for Program name
            bool pname_found = false;
            int tmp_pNr = 0;
            // A slot whose programName equals the file name is reused and replaces pNr, so two
            // files with the same name in different folders share a slot. That slot keeps its
            // stored fileName, which is the path opened below.
            for (int i = 0; i < CountPrograms; i++)
            {
                if (tmp_pname == Program(i).programName)
                {
                    pname_found = true;
                    break;
                }
                tmp_pNr++;
            }

            if (pname_found)
            {
                //overwrite existing program
                pNr = tmp_pNr;
            }
            else
            {
                RobotProgram tempProg = new RobotProgram();

                tempProg.fileName = fn;
                tempProg.programName = tmp_pname;

                // Otherwise slot pNr is replaced or, when pNr equals CountPrograms, appended; a
                // larger pNr makes Insert throw, outside the try below.
                if (CountPrograms > pNr)
                {
                    m_Programs[pNr].CommandListChanged -= new DataTypes.ChangedHandler(OnCommandListChanged);
                    m_Programs.RemoveAt(pNr);
                }

                m_Programs.Insert(pNr, tempProg);
                tempProg.CommandListChanged += new DataTypes.ChangedHandler(OnCommandListChanged);
                if (ProgramListChanged != null)
                {
                    ProgramListChanged();
                }
            }

			try
			{
				// Old commands are dropped first, so a reused slot is rebuilt from scratch.
				Program(pNr).ClearCommands();

                log.Info("");
				log.InfoFormat("{0}Reading program {1}", ipoName, Program(pNr).fileName);

				//open file
				using(XmlTextReader reader = new XmlTextReader(Program(pNr).fileName))
				{
					reader.XmlResolver = null;
					reader.MoveToContent();

                    //needed for EndLoop to find and link to Loop
                    Stack<int> stackLoop = new Stack<int>();

                    //needed for EndMatrix to find and link to Matrix
                    Stack<int> stackMatrix = new Stack<int>();

                    //needed for EndIf to find and link to If. 0. if element is 0, if, 1 else
                    Stack<int> stackIf = new Stack<int>();

                    //needed for chaining the commands, just contains the element ids, so they are correctly linked
                    Stack<int> preElem = new Stack<int>(); //predecessor command next elems

                    //needed for chaining the commands, contains the successor for the predecessor: 0 for successor, 1 for successorCase2 and 2 for successorCase3
                    Stack<int> prePort = new Stack<int>(); //predecessor command port


                    //set predecessor of first command
                    preElem.Push(0);
                    // The pair (0, 0) gives the first command an open end to take; the link step
                    // sets no successor for command 0 itself.
                    prePort.Push(0);

					// preElem and prePort form one stack of open ends: each entry says which
					// command's successor (0 Successor, 1 Successor2, 2 Successor3) the next
					// stored command attaches to. Structure elements push extra entries and their
					// closing elements pop them. Only element nodes count: the root, where
					// MoveToContent stops, is stepped over by the first Read, and end tags are
					// ignored.
					while(reader.Read() == true)
					{
						// The count is checked before each node, so reading fails once more than
						// 2500 commands are stored.
						if(this.Program(pNr).CountCommands > MAXLINES)
						{
							throw new Exception("error: more than "+MAXLINES+" command lines not supported");
						}
						if(reader.NodeType == XmlNodeType.Element )
						{
							// The default is an invalid placeholder: an element that matches no
							// branch stays invalid and reaches the unknown-command exception at
							// the end.
							Command newCmd = new CommandLinear();
							newCmd.valid = false;
							// Circ and its two reference Linears are stored on their own and linked
							// at CircEnd, so they are valid although they take no generic link.
							bool linkedElsewhere = false;

							if(reader.Name == "Header")
							{
								//header was already checked above
								continue;
							}

							if(reader.Name == "Linear")
							{
								newCmd = new CommandLinear(reader, silent);
                                newCmd.nrOfJoints = nrOfJoints;
                                ((CommandLinear)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
                                if (newCmd.valid)
								{
									// Inside a Circ definition the Linear becomes a reference of
									// the Circ, the last stored command: 2 - 2 = 0 for the first
									// Linear and 2 - 1 = 1 for the second. It is not stored
									// itself.
									if(flagCircDefinition > 0)
									{
										int last = Program(pNr).CountCommands;										
										((CommandCirc)(Program(pNr).Command(last-1))).AddReference(2-flagCircDefinition, (CommandLinear)newCmd);										
										flagCircDefinition--;

										newCmd.valid = false; //don't add the Linear command in the last step. ALso not valid for path gen										
										linkedElsewhere = true;
									}
									else
									{
										Program(pNr).AddCommand(newCmd);
										if(newCmd.velMms > cartMaxVelocity)
										{
											newCmd.velMms = cartMaxVelocity;
										}
                                    }
								}
							}

							if(reader.Name == "Relative")
							{
								// Relative moves cap both the cartesian speed and the percent
								// speed at 100.
								newCmd = new CommandRelative(reader, silent);
                                ((CommandRelative)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
								newCmd.nrOfJoints = nrOfJoints;
								if(newCmd.valid)
								{
									Program(pNr).AddCommand(newCmd);
									if(newCmd.velMms > cartMaxVelocity)
									{
										newCmd.velMms = cartMaxVelocity;
									}
									if(newCmd.velPercent > 100)
									{
										newCmd.velPercent = 100;
									}
								}
							}

							else if(reader.Name == "Joint")
							{
								// Joint commands get the axis limits before the validity check,
								// and their percent speed is capped at 100.
								newCmd = new CommandJoint(reader, silent);
                                ((CommandJoint)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
								newCmd.nrOfJoints = nrOfJoints;
								newCmd.InitJointMaxVelocities(jointMaxVelocities, this.cartMaxVelocity);
								if(newCmd.valid)
								{
									Program(pNr).AddCommand(newCmd);
									if(newCmd.velPercent > 100)
									{
										newCmd.velPercent = 100;
									}
								}
							}

							else if(reader.Name == "Wait")
							{
								newCmd = new CommandWait(reader, silent);
                                ((CommandWait)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
								if(newCmd.valid) Program(pNr).AddCommand(newCmd);
							}

							else if(reader.Name == "Comment")
							{
								newCmd = new CommandComment(reader, silent);
								if(newCmd.valid) Program(pNr).AddCommand(newCmd);
							}

                            else if (reader.Name == "Camera")
                            {
                                newCmd = new CommandCamera(reader, silent);
                                ((CommandCamera)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
                                if (newCmd.valid) Program(pNr).AddCommand(newCmd);
                            }

							else if(reader.Name == "Stop")
							{
                                newCmd = new CommandStop(reader, silent);
                                if(newCmd.valid) Program(pNr).AddCommand(newCmd);
							}

                            else if(reader.Name =="Pause")
                            {
                                newCmd = new CommandPause(reader, silent);
                                if(newCmd.valid) Program(pNr).AddCommand(newCmd);
                            }

                            else if (reader.Name == "MathOperator")
                            {
                                newCmd = new CommandMathFunction(reader, silent);
                                newCmd.nrOfJoints = nrOfJoints;
                                ((CommandMathFunction)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
                                if (newCmd.valid) Program(pNr).AddCommand(newCmd);
                            }

			   			    else if(reader.Name =="Action")
							{
                                newCmd = new CommandAction(reader, silent);
                                newCmd.nrOfJoints = nrOfJoints;
                                ((CommandAction)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
								if(newCmd.valid) Program(pNr).AddCommand(newCmd);
							}

                            else if (reader.Name == "Store")
							{
                                newCmd = new CommandStoreData(reader, silent);
                                ((CommandStoreData)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
                                newCmd.nrOfJoints = nrOfJoints;
								if(newCmd.valid) Program(pNr).AddCommand(newCmd);
							}

                            else if (reader.Name == "Sub")
                            {
                                newCmd = new CommandSub(reader, silent);
                                ((CommandSub)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
                                // Post-increment compares the old count, so Sub elements 0 to 199
                                // load and the 201st throws; the count spans all files read since
                                // the last reset.
                                if (this.ProgramStackSize++ < ProgramCountMax)
                                {
                                    string fn_sub = ((CommandSub)newCmd).fileName;
                                    // A name with fewer than three backslash-separated parts gets
                                    // the relative programs folder in front: "pick.xml" becomes
                                    // ..\..\Data\Programs\pick.xml, while a\b\c.xml stays as it
                                    // is.
                                    if (fn_sub.Split("\\".ToCharArray()).Length < 3) fn_sub = "..\\..\\Data\\Programs\\" + fn_sub;

                                    int subProgCount = CountPrograms;
                                    int subProgNr = subProgCount;
                                    // The subprogram is read recursively into the next free slot,
                                    // or into an existing slot with the same file name, before the
                                    // Sub itself is stored; storageNr keeps the slot it landed in.
                                    // The recursive call also resets flagCircDefinition.
                                    subProgNr = ReadProgramDoWork(subProgNr, fn_sub, silent);

                                    ((CommandSub)newCmd).storageNr = subProgNr;    
                                
                                    // A failed nested read calls RemoveAllPrograms, which leaves
                                    // one slot, so pNr >= CountPrograms detects it for every pNr
                                    // above 0.
                                    if (subProgNr == -1 || pNr >= CountPrograms)
                                    {
                                        //something went wrong - abort this program load
                                        return -1;                                    
                                    }

                                    if (newCmd.valid) Program(pNr).AddCommand(newCmd);
                                }
                                else
                                {
                                    //number of programs or recursion
                                    throw new Exception("Too many programs or sub program loop");
                                }                                
                            }

                            else if (reader.Name == "Plugin")
                            {
                                newCmd = new CommandPlugin(reader, silent);
                                ((CommandPlugin)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
                                if (newCmd.valid) Program(pNr).AddCommand(newCmd);
                            }

                            else if (reader.Name == "Output")
                            {
                                newCmd = new CommandDIO(reader, silent);                                
                                if (newCmd.valid) Program(pNr).AddCommand(newCmd);
                            }

                            else if (reader.Name == "Gripper")
                            {
                                newCmd = new CommandGripper(reader, silent);
                                if (newCmd.valid) Program(pNr).AddCommand(newCmd);
                            }

                            else if (reader.Name == "Sensor")
                            {
                                newCmd = new CommandSensor(reader, silent);                                
                                newCmd.nrOfJoints = nrOfJoints;				
                                if (newCmd.valid) Program(pNr).AddCommand(newCmd);
                            }

                            else if (reader.Name == "ExMotion")
                            {
                                newCmd = new CommandExternalMotion(reader, silent);                                
                                newCmd.nrOfJoints = nrOfJoints;
                                if (newCmd.valid) Program(pNr).AddCommand(newCmd);
                            }

			   				else if(reader.Name =="Circ")
							{
								// The Circ is stored at once so the following Linears find it as
								// the last command, but it is marked invalid so the link step
								// waits for CircEnd.
								newCmd = new CommandCirc(reader, silent);
                                ((CommandCirc)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
								this.Program(pNr).AddCommand(newCmd);
								int cnt = Program(pNr).CountCommands;
								Program(pNr).Command(cnt-1).cmdNr = cnt-1;		//important!
								flagCircDefinition = 2;
								
								newCmd.valid = false; //don't add the circ command in the last step
								linkedElsewhere = true;
							}
							else if (reader.Name == "Circular")
							{
								newCmd = new CommandCircular(reader, silent);
								// Circular is a command of its own, linked like any other, and its
								// cartesian speed is capped like Linear.
								newCmd.Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
								newCmd.nrOfJoints = nrOfJoints;
								if (newCmd.valid)
								{
									Program(pNr).AddCommand(newCmd);
									if (newCmd.velMms > cartMaxVelocity)
									{
										newCmd.velMms = cartMaxVelocity;
									}
								}
							}
							else if (reader.Name == "SetVel")
							{
								newCmd = new CommandSetVelocity(reader, silent);
								newCmd.nrOfJoints = nrOfJoints;
								if (newCmd.valid) Program(pNr).AddCommand(newCmd);
							}
							else if (reader.Name == "MatrixDefinition")
							{
								newCmd = new CommandMatrixDefinition(reader, silent);
								newCmd.Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
								if (newCmd.valid) Program(pNr).AddCommand(newCmd);
							}
							else if (reader.Name == "MatrixQuery")
							{
								newCmd = new CommandMatrixQuery(reader, silent);
								newCmd.Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
								if (newCmd.valid) Program(pNr).AddCommand(newCmd);
							}
                            else if (reader.Name == "CircEnd")
                            {
                                // CircEnd reuses the invalid placeholder and marks it valid, so
                                // the link step attaches the last stored command, the Circ, to the
                                // chain. Example: Circ, Linear, Linear, CircEnd stores only the
                                // Circ and links it here.
                                int last = Program(pNr).CountCommands;
                                newCmd.valid = true; //add the circend command in the last step
                            }

                            // The link step: the newest command takes the open end on top of the
                            // stacks and becomes the new open end through its Successor.
                            if (newCmd.valid)
                            {
                                //regular link
                                int currelem = Program(pNr).CountCommands - 1;
                                int currport = prePort.Pop();
                                int currpreElem = preElem.Pop();
                                //first command will be skipped
                                if (currport == 0 && currelem != 0)
                                {
                                    Program(pNr).Command(currpreElem).Successor = currelem;
                                }
                                //second case used only for if/else structure
                                else if (currport == 1)
                                {
                                    Program(pNr).Command(currpreElem).Successor2 = currelem;
                                }
                                else if (currport == 2)
                                {
                                    Program(pNr).Command(currpreElem).Successor3 = currelem;
                                }

                                // Command 0 gets 0, itself, as predecessor.
                                Program(pNr).Command(currelem).Predecessor = currpreElem;
                                preElem.Push(currelem); //normal push
                                prePort.Push(0);

                                if (flagHeader) this.PrintStacks("Cmd  ", preElem, prePort);
                            }
                            else if (reader.Name == "Loop")
                            {       
                                // Loop is linked like any command, then pushes two open ends:
                                // (loop, 1) on top, so the first body command becomes its
                                // Successor2, and (loop, 0) below for the command after EndLoop.
                                // Example: Loop 3, Lin 4, Lin 5, EndLoop, Lin 6 gives 3.Successor2
                                // = 4, 4.Successor = 5, 5.Successor = 3 and 3.Successor = 6.
                                newCmd = new CommandLoop(reader, silent);
                                ((CommandLoop)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
                                this.Program(pNr).AddCommand(newCmd);
                                int cnt = Program(pNr).CountCommands - 1;
                                Program(pNr).Command(cnt).cmdNr = cnt;		//important!
                                stackLoop.Push(0);

                                if (cnt > 0)
                                {
                                    int currport = prePort.Pop();
                                    int currpreElem = preElem.Pop();
                                    if (currport == 0)
                                    {
                                        Program(pNr).Command(currpreElem).Successor = cnt;
                                    }
                                    else if (currport == 1)
                                    {
                                        Program(pNr).Command(currpreElem).Successor2 = cnt;
                                    }
                                    else if (currport == 2)
                                    {
                                        Program(pNr).Command(currpreElem).Successor3 = cnt;
                                    }
                                    Program(pNr).Command(cnt).Predecessor = currpreElem;
                                }
                                //store port of predecessor as well

                                preElem.Push(cnt);
                                prePort.Push(0);
                                //store command's predecessor element as "linked to" predecessor object
                                preElem.Push(cnt);
                                prePort.Push(1);

                                if (flagHeader) this.PrintStacks("Loop ", preElem, prePort);
                            }
                            else if (reader.Name == "EndLoop")
                            {
                                //link commands
                                if (stackLoop.Count < 1)
                                {
                                    throw new Exception("Error loading program: EndLoop without Loop!");
                                }
                                // The top entry is the body's open end and is dropped; (loop, 0)
                                // stays on top for the command after EndLoop.
                                int currStackLoopPos = stackLoop.Pop(); //must be 0 anyway
                                preElem.Pop();
                                prePort.Pop();
                                int currPreElem = preElem.Peek(); //this is the loop command
                                prePort.Peek();
                                int current = Program(pNr).CountCommands - 1;

                                // Searching back from the newest command, the first one whose
                                // Successor is still -2 is the open end of the body, and it is
                                // linked back to the loop.
                                int currentLook = Program(pNr).Command(current).Successor;
                                while (currentLook != -2 && current >= 0)
                                {
                                    current--;
                                    currentLook = Program(pNr).Command(current).Successor;
                                }
                                if (Program(pNr).Command(current).Successor == -2)
                                {
                                    Program(pNr).Command(current).Successor = currPreElem;
                                }
                                // An empty body leaves Successor2 at -2, so the loop is linked to
                                // itself.
                                if (Program(pNr).Command(currPreElem)._successor2 == -2)
                                {
                                    Program(pNr).Command(currPreElem)._successor2 = currPreElem;
                                }

                                if (flagHeader) this.PrintStacks("EndLo", preElem, prePort);
                                // Setting valid after the link step only keeps the unknown-command
                                // check from firing; EndLoop gets no generic link.
                                newCmd.valid = true;
                            }
						else if(reader.Name == "Matrix")
						{
                                // Matrix and MatrixEnd use the same scheme as Loop and EndLoop:
                                // body through Successor2, exit through Successor, body end linked
                                // back.
                                newCmd = new CommandMatrix(reader, silent);
                                ((CommandMatrix)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
								this.Program(pNr).AddCommand(newCmd);
								int cnt = Program(pNr).CountCommands - 1;
								Program(pNr).Command(cnt).cmdNr = cnt;		//important!
								stackMatrix.Push(0);

								if(cnt > 0)
								{
                                    int currport = prePort.Pop();
                                    int currpreElem = preElem.Pop();
                                    if (currport == 0)
                                    {
									//normal case
                                        Program(pNr).Command(currpreElem).Successor = cnt;
                                    }
                                    else if (currport == 1)
                                    {
										//for if/else structure
                                        Program(pNr).Command(currpreElem).Successor2 = cnt;
                                    }
                                    else if (currport == 2)
                                    {
										//for if/else structure
                                        Program(pNr).Command(currpreElem).Successor3 = cnt;
                                    }
                                    Program(pNr).Command(cnt).Predecessor = currpreElem;
								}
                                preElem.Push(cnt);
                                prePort.Push(0);

                                preElem.Push(cnt);
                                prePort.Push(1);

                                if (flagHeader) this.PrintStacks("Matrix ", preElem, prePort);
						}
						else if(reader.Name == "MatrixEnd")
						{
							//link commands
							if(stackMatrix.Count < 1)
							{
								throw new Exception("Error loading program: EndMatrix without Matrix!");
							}
							int currStackMatrixPos = stackMatrix.Pop();	//must be 0 anyway
							preElem.Pop();
							prePort.Pop();
							int currPreElem = preElem.Peek(); //this is the matrix command
							prePort.Peek();
							int current = Program(pNr).CountCommands - 1;

							int currentLook = Program(pNr).Command(current).Successor;
							while(currentLook != -2 && current >= 0)
							{
								current--;
								currentLook = Program(pNr).Command(current).Successor;
							}
							if(Program(pNr).Command(current).Successor == -2)
							{
                                Program(pNr).Command(current).Successor = currPreElem;
							}
                            if (Program(pNr).Command(currPreElem)._successor2 == -2)
							{
                                Program(pNr).Command(currPreElem)._successor2 = currPreElem;
							}

                            if (flagHeader) this.PrintStacks("EndMatrix", preElem, prePort);
                            newCmd.valid = true;
                        }
			    	    else if(reader.Name =="If")
						{
							//just add Cmd and store index on stack
                                newCmd = new CommandIf(reader, silent);
                                ((CommandIf)newCmd).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
								// If pushes three open ends: (if, 1) on top for the then part via
								// Successor2, (if, 2) for the else part via Successor3, and (if,
								// 0) for the command after EndIf. Successor2 and Successor3 start
								// as the If itself for a missing part.
								this.Program(pNr).AddCommand(newCmd);
								int current = Program(pNr).CountCommands - 1;
								Program(pNr).Command(current).cmdNr = Program(pNr).CountCommands - 1;
								Program(pNr).Command(current).Successor2 = current; //in case there is no "else"
								Program(pNr).Command(current).Successor3 = current; //in case there is no "else"
								stackIf.Push(0);

                                if (current > 0)
                                {
                                    int currport = prePort.Pop();
                                    int currpreElem = preElem.Pop();
                                    if (currport == 0)
                                    {
                                        //normal case
                                        Program(pNr).Command(currpreElem).Successor = current;
                                    }
                                    else if (currport == 1)
                                    {
                                        //for if/else structure
                                        Program(pNr).Command(currpreElem).Successor2 = current;
                                    }
                                    else if (currport == 2)
                                    {
                                        //for if/else structure
                                        Program(pNr).Command(currpreElem).Successor3 = current;
                                    }
                                    Program(pNr).Command(current).Predecessor = currpreElem;
                                }
                                preElem.Push(current);
                                prePort.Push(0);
								//store command's predecessor element as "linked to" predecessor object				
                                preElem.Push(current);
                                prePort.Push(2);
                                preElem.Push(current);
                                prePort.Push(1);

                                if (flagHeader) this.PrintStacks("If   ", preElem, prePort);
						}
						else if(reader.Name == "Else")
						{
							//link the last if to this successor
							if(stackIf.Count < 1)
							{
								throw new Exception("Error loading program: Else without If!");
							}
								// stackIf records 1 once an Else was seen, which EndIf reads. The
								// then part's open end is linked back to the If, or with an empty
								// then part Successor2 points to the If; (if, 2) is then on top
								// for the else part.
								int currStackIfPos = stackIf.Pop();	//must be 0 anyway
								stackIf.Push(1);

								//link if to else
								int currPreElem = preElem.Pop();
								int currPrePort = prePort.Pop();
								int currpreElem = preElem.Peek();

								//in case there are some commands in the "if-part"
								if (currPrePort == 0)
								{
                                    Program(pNr).Command(currPreElem).Successor = currpreElem;
								}
								else if (currPrePort == 1)
								{
                                    Program(pNr).Command(currPreElem).Successor2 = currpreElem;
								}
								else if (currPrePort == 2)
								{
                                    Program(pNr).Command(currPreElem).Successor3 = currpreElem;
								}

								 currPreElem = preElem.Peek();
								 currPrePort = prePort.Peek();

								//link then part to next object
								int current = Program(pNr).CountCommands - 1;
								if(Program(pNr).Command(current).Successor == -2	)
								{
                                    Program(pNr).Command(current).Successor = currPreElem;
								} 
								
								if(flagHeader) this.PrintStacks("Else ", preElem, prePort);
                                newCmd.valid = true;
						}
						else if(reader.Name == "EndIf")
						{
                           
							//link last successor to this new object
							if(stackIf.Count < 1)
							{
								throw new Exception("Error loading program: EndIf without If!");
							}
							// Example: If 2, Lin 3, Else, Lin 4, EndIf, Lin 5 ends with
							// 2.Successor2 = 3, 2.Successor3 = 4, 3.Successor = 2, 4.Successor = 2
							// and 2.Successor = 5: both branches return to the If and the If leads
							// on.
							int currStackIfPos = stackIf.Pop();	//0 or 1

							// Without Else the then part is closed here as Else would have done,
							// leaving (if, 2) on top for the step below.
							if(currStackIfPos == 0)
							{
								//if then, no "else" part
								int currPreElem = preElem.Pop();
								int currPrePort = prePort.Pop();
								int currpreElem = preElem.Peek();
								//in case there are some commands in the "if-part"
								if (currPrePort == 0)
								{
                                    Program(pNr).Command(currPreElem).Successor = currpreElem;
								}
								else if (currPrePort == 1)
								{
                                    Program(pNr).Command(currPreElem).Successor2 = currpreElem;
								}
								else if (currPrePort == 2)
								{
                                    Program(pNr).Command(currPreElem).Successor3 = currpreElem;
								}

								currPreElem = preElem.Peek();
								currPrePort = prePort.Peek();

								//also link the last command of the "then" part to the following command								
								int current = Program(pNr).CountCommands - 1;
                                if (Program(pNr).Command(current).Successor == -2)
                                {
                                    Program(pNr).Command(current).Successor = currPreElem;
                                }
                            }

							//remove else
							int endPreElem = preElem.Pop();
							int endPrePort = prePort.Pop();
							int endpreElem = preElem.Peek();
							//in case there are some commands in the "if-part"
							if (endPrePort == 0)
							{
								//after if/then-part i must be chained
                                Program(pNr).Command(endPreElem).Successor = endpreElem;
							}
							else if(endPrePort == 1)
							{
                                Program(pNr).Command(endPreElem).Successor2 = endpreElem;
							}
							else if (endPrePort == 2)
							{
                                Program(pNr).Command(endPreElem).Successor3 = endpreElem;
							}
							endPreElem = preElem.Peek();
							endPrePort = prePort.Peek();

							//also link the last command of the "then" part to the following command								
                            int otherCurrent = Program(pNr).CountCommands - 1;
                            if (Program(pNr).Command(otherCurrent).Successor == -2)
                            {
                                Program(pNr).Command(otherCurrent).Successor = endPreElem;
                            }

							//if there is no command in the then or else path, the if command is linked to itself
                            if (Program(pNr).Command(endPreElem)._successor2 == -2)
                            {
                                Program(pNr).Command(endPreElem)._successor2 = endPreElem;
                            }
                            if (Program(pNr).Command(endPreElem)._successor3 == -2)
                            {
                                Program(pNr).Command(endPreElem)._successor3 = endPreElem;
                            }
							
							if(flagHeader) this.PrintStacks("EndIf", preElem, prePort);
                            newCmd.valid = true;
						}

                        
						// Circ and its reference Linears are the only elements allowed to stay
						// invalid.
						if(!newCmd.valid && !linkedElsewhere)
						{
							throw new Exception("Error loading program: unknown or invalid command '" + reader.Name + "'");
						}

						}
					}

					// Unclosed structures are caught here; a closing element without its opener
					// has already thrown.
					if(stackLoop.Count != 0)
					{
						throw new Exception("Error loading program: nr of Loop and EndLoop differ!");
					}

					if(stackMatrix.Count != 0)
					{
						throw new Exception("Error loading program: nr of Matrix and MatrixEnd differ!");
					}

					if(stackIf.Count != 0)
					{
						throw new Exception("Error loading program: nr of If and EndIf differ!");
					}

					//set default vel. values for commands 
					for(int i = 0; i < Program(pNr).CountCommands; i++)
					{
						Program(pNr).Command(i).pIPO = this;
						for(int j = 0; j < 9; j++)
						{
							Program(pNr).Command(i).jointMaxVelocities[j] = this.jointMaxVelocities[j];
							Program(pNr).Command(i).cartMaxVelocity = this.cartMaxVelocity;
						}
					}

					reader.Close();
					log.InfoFormat("{0}Program read with {1} points", ipoName, Program(pNr).CountCommands);
					if(flagHeader) PrintProgramStructure();
				}
			}
			catch(Exception exc) 
			{
				string title = "Program Error";
				string text = ipoName + "Error in reading program: ";
                text += Environment.NewLine;
                text += "     " + tmp_pname;
                text += Environment.NewLine;
                text += exc.Message;
				if(!flagReallySilent)
					DataTypes.ComCentral.ShowErrorMessage(text, title);
				log.ErrorFormat("{0}Error in reading program: {1}", ipoName, exc.Message);

				this.RemoveAllPrograms();
				return pNr;
			}
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
			return pNr;
		}

		/// <summary>
		/// The main window's question, kept out of the interpreter's methods so that they name no WPF
		/// type and run where WPF is missing.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static bool AbortInconsistentProgramLoad(string rName, string pName, string rType, string pType, string rGripper, string pGripper, string fn)
		{
			return DravaLix.MainWindow.AbortInconsistentProgramLoad(rName, pName, rType, pType, rGripper, pGripper, fn);
		}

		/// <summary>
		/// Logs the open-end stack top first, as Stack.ToArray returns it; ReadProgramDoWork calls
		/// it only when its local flagHeader is true.
		/// </summary>
		private void PrintStacks(string nm, Stack<int> preElem, Stack<int> prePort)
		{
			string output = " Stacks Elem/Port   --                                " + nm + ":   ";
			int[] tmp = preElem.ToArray();
			int[] tmpPrePort = prePort.ToArray();
			for (int m = 0; m < preElem.Count; m++)
			{
				output = output + tmp[m] + "/" + tmpPrePort[m] + "    ";
			}
            log.DebugFormat(output);
		}

		/// <summary>
		/// writes the current program to the given filename (xml file) 
		/// </summary>
		/// <param name="fn">xml file name</param>
		public void WriteProgram(string fn)
		{
			// Writes slot 0, the main program.
			WriteProgram(0, fn);
		}

		/// <summary>
		/// writes the current program to the given filename (xml file) 
		/// </summary>
		/// <param name="pNr">program number</param>
		/// <param name="fn">xml file name</param>
		public void WriteProgram(int pNr, string fn, bool bForce=false)
		{
			RobotProgram temp = Program(pNr);
			// The slot takes the new file name before the empty check, so even a skipped write
			// renames it.
			temp.fileName = fn;
			m_Programs[pNr] = temp;
			if (ProgramListChanged != null)
			{
				ProgramListChanged();
			}

			// The commands write their numbers with the current culture and ReadXML parses them with
			// the invariant one, so the program is written under the invariant culture.
			System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			try
			{
                // An empty program is written only with bForce; this early return comes before the
                // culture change, so nothing needs restoring.
                if (Program(pNr).CountCommands == 0 && !bForce)
				{
					log.Info("No program points to write");
					return;
				}
                log.InfoFormat("Writing program {0} with {1} commands", Program(pNr).fileName, Program(pNr).CountCommands);

                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                StreamWriter programmFile = new StreamWriter(Program(pNr).fileName);
				// Write header
				string Line = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
				programmFile.WriteLine(Line);
				Line =  "<!-- values in mm and degree -->";
				programmFile.WriteLine(Line);
				Line =  "<Program>";
				programmFile.WriteLine(Line);

                string RName = "na";  //robot name
                string RPluginFileName = "na";  //robot plugin file name
                string RType = "na";  //
                string RGripperType = "na";  //
                string sw_TNameShort = DravaLix.App.SWNameShort;
                string sw_version = DravaLix.App.SWVersion;
                string sw_info = sw_TNameShort + " " + sw_version;
                // The header always names robot 0; ReadProgramDoWork compares the same three
                // values.
                DataTypes.Blackboard.Instance.GetNameAndType(0, ref RName, ref RPluginFileName, ref RType);
                DataTypes.Blackboard.Instance.GetGripperType(0, ref RGripperType );

                Line = "\t<Header" + "  RobotName=\"" + RName + "\"" + " RobotType=\"" + RType + "\"" + " GripperType=\"" + RGripperType + "\"" + " Software=\"" + sw_info + "\"" + "/>";
				programmFile.WriteLine(Line);

				//start writing to file, beginning with first (static) element
				if (Program(pNr).CountCommands > 0)
				{
				    // Only command 0 is called, with the whole command list; the rest of the
				    // program body comes from that call.
				    Program(pNr).Command(0).WriteXML(Program(pNr).CommandList, programmFile);
				}

				Line = "</Program>";
				programmFile.WriteLine(Line);

				programmFile.Flush();
				programmFile.Close();

			} 
			catch (Exception exc) 
			{
				log.ErrorFormat("could not write program: {0}", exc.Message);
			}
			// Restored after the catch as well, since write errors are only logged.
			System.Threading.Thread.CurrentThread.CurrentCulture = culture;

		}/* WriteProgram */


		/// <summary>
		/// Velocity in Percent
		/// </summary>
		/// <param name="k"></param>
		public void SetTimeScale( double k )
		{
			// Example: 7 becomes 5 and -1 becomes 0; the value is used as a factor, not a percent.
			if(k > 5.0) ovr = 5.0;
			else if (k < 0) ovr = 0;
			else ovr = k;
		}

		/// <summary>
		/// Velocity in Percent
		/// </summary>
		/// <returns></returns>
		public double GetOverride()
		{
			return ovr;
		}


		public void StartInterpolation( DataTypes.RobotState startpos, double timeScale )
		{
			// Order matters: a running program is refused, an empty main program is refused, the
			// time scale is applied, and only then is a paused run resumed instead of restarted.
			if(this.RunState == RunState.Running)
			{
				log.Error("Interpolator: cannot start already running program!");
				return;
			}

			if(Program(0).CountCommands == 0)
			{
				log.ErrorFormat("{0}Interpolator: No Points to replay", ipoName);
				return;
			}

            SetTimeScale(timeScale);

			if(RunState == RunState.Paused)
			{
				ResumeInterpolation();
				return;
			}

            // A full start clears the Repeat delay and any planned path, so the first motion
            // command is planned fresh.
            MyLastProgramStart = System.DateTime.Now;
            this.m_ReplayDelayCnt = 0;


            lastCmdPathGen = -1;   
            pg.flagPathAvailable = false;
            try
            {
                // Every command of every loaded program is reset with the current replay mode; a
                // failure leaves the run stopped.
                for (int protCnt = 0; protCnt < CountPrograms; protCnt++)
                {
                    for (int i = 0; i < Program(protCnt).CountCommands; i++)
                    {
                        Program(protCnt).Command(i).Init(this.playMode);
                    }
                }
                // Blocks the calling thread for half a second before the run state changes.
                System.Threading.Thread.Sleep(500);
            }
            catch (Exception exc)
            {
                if (!flagReallySilent)
                    DataTypes.ComCentral.ShowErrorMessage("Could not init the program. See log error messages.", "Error");
                log.ErrorFormat("Could not init the program ({0})", exc.Message);
                return;
            }

				lastTime = System.DateTime.Now;
		        nowTime = System.DateTime.Now;

				// Execution starts in the main program at nextPosNr as it was left: 0 after
				// StopInterpolation or the end of a run, the chosen index after SetStartIndex.
				ActiveProgram = 0;

				SetRunState( RunState.Running );

			    CountProgramStart();
				SetProgramRunningFlag(true);
                SetStatusLED(DataTypes.LEDState.GreenSteady);    

                log.InfoFormat("{0}Program {1} started: {2}", ipoName, (ActiveProgram), Program(ActiveProgram).fileName);
		}

		public void StopInterpolation()
		{
			StopInterpolation(StopReason.USER);
		}

		/// <summary>
		/// stops the run and records why
		/// </summary>
		public void StopInterpolation(StopReason reason)
		{
			// The position goes back to the start of the main program; the planned path is dropped
			// by the next StartInterpolation.
			LastStopReason = reason;
			SetRunState( RunState.NotRunning );
			ActiveProgram = 0;
			nextPosNr = 0;
			SetProgramRunningFlag(false);
            SetStatusLED(DataTypes.LEDState.GreenBlinking);	
		}

		public void ResumeInterpolation()
		{
			// Resuming keeps nextPosNr, the path and pgTime, so motion goes on where it paused.
			if(RunState  == RunState.Paused) //resume
			{
				SetRunState( RunState.Running );
				SetProgramRunningFlag(true);
                SetStatusLED(DataTypes.LEDState.GreenSteady);
            }
			else
			{
				log.Error("Interpolator: cannot resume program that is not paused");
			}
		}

		public void PauseInterpolation()
		{
			PauseInterpolation(StopReason.USER);
		}

		/// <summary>
		/// pauses the run and records why
		/// </summary>
		public void PauseInterpolation(StopReason reason)
		{
			// Only a running program can be paused; the reason is kept in LastStopReason.
			if(RunState == RunState.Running)
			{
				LastStopReason = reason;
				SetRunState( RunState.Paused );
				SetProgramRunningFlag(false);
				SetStatusLED(DataTypes.LEDState.GreenBlinking);			
                log.InfoFormat("Interpolator: Pause...");
			}
			else
			{
				log.Error("Interpolator: cannot pause program that is not running");
			}
		}


		#region UI update, etc.
		#region 	public virtual void UpdateGraphics()

		public virtual void UpdateGraphics()
		{
		}
		#endregion /public virtual void updateGraphics()

		#endregion /UI update etc


		public void AddLin(DataTypes.RobotState rs)
		{
			double velmms = DataTypes.Blackboard.Instance.valueRecLinearVelPreset;
			this.AddLin(rs, velmms);
		}

		public void AddLin(DataTypes.RobotState rs, double velmms)
		{
			// Appends to the main program: the previous last command gets this one as Successor
			// and this one gets -2, marking the new end.
			CommandLinear k = new CommandLinear(rs, velmms);
            k.nrOfJoints = this.nrOfJoints;
			int newIndex = Program(0).CountCommands;
            k.Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
			k.booleanParser.SetExpression("false");

			//chain to pathElems
			k.Predecessor = newIndex;
			k.Successor = -2;
			if(newIndex > 0)
			{
				Program(0).Command(newIndex-1).Successor = newIndex;
			}

			Program(0).AddCommand(k);
		}

		public void AddLinRelative(DataTypes.RobotState rs)
		{
			double velmms = DataTypes.Blackboard.Instance.valueRecLinearVelPreset;
			this.AddLinRelative(rs, velmms);
		}

		public void AddLinRelative(DataTypes.RobotState rs, double velmms)
		{
			CommandRelative k = new CommandRelative(rs, velmms);
            k.nrOfJoints = this.nrOfJoints;
			int newIndex = Program(0).CountCommands;
            k.Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
			k.booleanParser.SetExpression("false");

			//chain to pathElems
			k.Predecessor = newIndex;
			k.Successor = -2;
			if(newIndex > 0)
			{
				Program(0).Command(newIndex-1).Successor = newIndex;
			}

			Program(0).AddCommand(k);
		}

		public void AddJoint(DataTypes.RobotState rs)
		{
			double vel = DataTypes.Blackboard.Instance.valueRecJointVelPreset;
			this.AddJoint(rs, vel);
		}

		public void AddJoint(DataTypes.RobotState rs, double vel)
		{
			CommandJoint k = new CommandJoint(rs, vel);
            k.nrOfJoints = this.nrOfJoints;
			// Joint commands also receive the axis limits, as they do in ReadProgramDoWork.
			k.InitJointMaxVelocities(this.jointMaxVelocities, this.cartMaxVelocity);
            ((CommandJoint)k).Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
			k.booleanParser.SetExpression("false");
			int newIndex = Program(0).CountCommands;

			//chain to commands
			k.Predecessor = newIndex;
			k.Successor = -2;
			if(newIndex > 0)
			{
				Program(0).Command(newIndex-1).Successor = newIndex;
			}

			Program(0).AddCommand(k);
		}

		public void AddDOut(int ch, bool state)
		{
			// Output and gripper commands are chained to the end the same way.
			CommandDIO k = new CommandDIO(ch, state);
			int newIndex = Program(0).CountCommands;
            k.Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;

			k.Predecessor = newIndex;
			k.Successor = -2;
			if(newIndex > 0)
			{
				Program(0).Command(newIndex-1).Successor = newIndex;
			}

			Program(0).AddCommand(k);
		}

		public void AddWait(int millis)
		{
			CommandWait k = new CommandWait(millis);
			int newIndex = Program(0).CountCommands;
            k.Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
			k.booleanParser.SetExpression("false");

			k.Predecessor = newIndex;
			k.Successor = -2;
			if(newIndex > 0)
			{
				Program(0).Command(newIndex-1).Successor = newIndex;
			}

			Program(0).AddCommand(k);
		}

		public void AddGripper(int percentOpen)
		{
            CommandGripper k = new CommandGripper(percentOpen);
			int newIndex = Program(0).CountCommands;
            k.Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
			
			k.Predecessor = newIndex;
			k.Successor = -2;
			if(newIndex > 0)
			{
				Program(0).Command(newIndex-1).Successor = newIndex;
			}

			Program(0).AddCommand(k);
		}



		/// <summary>
		/// Replaces the main program by one single command and runs it at once (Ipo3: single moves
		/// requested over Modbus). A move while another one runs is refused.
		/// </summary>
		void RunSingleCommand(Command k)
		{
			if (RunState == RunState.Running)
			{
				log.ErrorFormat("{0}Single move refused, interpolator is running", ipoName);
				return;
			}
			// A paused run is stopped first, so StartInterpolation below does a full start from
			// command 0 instead of resuming the old program.
			if (RunState == RunState.Paused)
			{
				StopInterpolation(StopReason.USER);
			}
			k.nrOfJoints = this.nrOfJoints;
			k.Memory = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory;
			k.InitJointMaxVelocities(this.jointMaxVelocities, this.cartMaxVelocity);
			k.pIPO = this;
			k.Predecessor = 0;
			k.Successor = -2;
			// The main program is replaced, so a loaded main program is lost; Single mode makes
			// HandleResult stop after this one command, and the mode stays Single afterwards.
			Program(0).ClearCommands();
			Program(0).AddCommand(k);
			SetReplayMode(ReplayMode.Single);
			nextPosNr = 0;
			StartInterpolation(new DataTypes.RobotState(), ovr);
		}

		/// <summary>
		/// pose from a position and Z-Y-X angles (A about z, B about y, C about x) in degree
		/// </summary>
		static DataTypes.RobotState PoseFromZYX(DataTypes.Vector3 pos, DataTypes.Vector3 zyx, DataTypes.Vector3 ext)
		{
			DataTypes.RobotState rs = new DataTypes.RobotState(pos.x, pos.y, pos.z, zyx.x, zyx.y, zyx.z);
			// The external axes 6 to 8 come from ext.
			rs.axis[6] = ext.x;
			rs.axis[7] = ext.y;
			rs.axis[8] = ext.z;
			return rs;
		}

		/// <summary>
		/// single linear move to an absolute pose, speed in mm/s
		/// </summary>
		public void MoveLinear(DataTypes.Vector3 pos, DataTypes.Vector3 zyx, DataTypes.Vector3 ext, double speed)
		{
			CommandLinear k = new CommandLinear(PoseFromZYX(pos, zyx, ext), speed);
			k.booleanParser.SetExpression("false");
			RunSingleCommand(k);
		}

		/// <summary>
		/// single linear move relative to the current pose in base coordinates, speed in mm/s
		/// </summary>
		public void MoveRelativeBase(DataTypes.Vector3 pos, DataTypes.Vector3 zyx, DataTypes.Vector3 ext, double speed)
		{
			CommandRelative k = new CommandRelative(PoseFromZYX(pos, zyx, ext), speed);
			k.moType = CommandRelative.RelMoType.CartBase;
			k.booleanParser.SetExpression("false");
			RunSingleCommand(k);
		}

		/// <summary>
		/// single linear move relative to the current pose in tool coordinates, speed in mm/s
		/// </summary>
		public void MoveRelativeTool(DataTypes.Vector3 pos, DataTypes.Vector3 zyx, DataTypes.Vector3 ext, double speed)
		{
			CommandRelative k = new CommandRelative(PoseFromZYX(pos, zyx, ext), speed);
			k.moType = CommandRelative.RelMoType.CartTool;
			k.booleanParser.SetExpression("false");
			RunSingleCommand(k);
		}

		/// <summary>
		/// single joint move to absolute joint values, speed in percent
		/// </summary>
		public void MoveJoint(double[] joints, double speed)
		{
			DataTypes.RobotState rs = new DataTypes.RobotState();
			// Only as many values as both arrays hold are copied; missing ones keep the RobotState
			// defaults.
			for (int i = 0; i < joints.Length && i < rs.axis.Length; i++) rs.axis[i] = joints[i];
			CommandJoint k = new CommandJoint(rs, speed);
			k.booleanParser.SetExpression("false");
			RunSingleCommand(k);
		}

		/// <summary>
		/// single joint move by joint offsets, speed in percent
		/// </summary>
		public void MoveRelativeJoint(double[] joints, double speed)
		{
			DataTypes.RobotState rs = new DataTypes.RobotState();
			for (int i = 0; i < joints.Length && i < rs.axis.Length; i++) rs.axis[i] = joints[i];
			// Built as a relative move with speed 0 and turned into a joint move; the speed is
			// then given as velPercent.
			CommandRelative k = new CommandRelative(rs, 0);
			k.moType = CommandRelative.RelMoType.Joint;
			k.cmdType = CommandType.cmdTypeMotionJoint;
			k.velPercent = speed;
			k.booleanParser.SetExpression("false");
			RunSingleCommand(k);
		}

		public void GetProgramDuration(ref int currentSec, ref int completeSec)
		{
			// Steps times the last cycle length, truncated to whole seconds: 1500 steps at 10 ms
			// give 15.
			currentSec = stepsCurrentRun * diffTime.Milliseconds / 1000;
			completeSec = stepsLastCompleteRun * diffTime.Milliseconds / 1000;
		}


		/// <summary>
		/// Logs every slot's file name and each command's text.
		/// </summary>
		public void PrintProgramStructure()
		{
			log.InfoFormat("");
			log.InfoFormat("Program Structure:");
			//for every program of every robot
			int progcount = CountPrograms;
			for (int i = 0; i < progcount; i++)
			{

				//just get the file name
				string[] strA = Program(i).fileName.Split("\\".ToCharArray());

				log.InfoFormat("Program {0}: {1}", i, strA[strA.Length - 1]);
				//for every command
				int count = Program(i).CountCommands;
				for (int j = 0; j < count; j++)
				{
					log.InfoFormat("{0} - {1}", j, Program(i).Command(j).ToString());
				}

			}
			//end for
			log.InfoFormat("");
		}

		public  int GetVariables(int progNr, out string[] names, out string[] values)
		{
			// Number variables come first, then position variables, in one pair of arrays of that
			// total length; N is returned.
			int N = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory.CountNumberVariables;
			N += Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory.CountPositionVariables;
			values = new string[N];
			names = new string[N];

			int cntPos = 0;
			foreach (MemoryPosition e in Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory.NumberVariables)
			{
				names[cntPos] = e.Name;
				// Numbers print with one decimal in the invariant culture.
				values[cntPos] = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", e.Number);
				cntPos++;
			}
			foreach (MemoryPosition e in Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory.PositionVariables)
			{
				names[cntPos] = e.Name;
				values[cntPos] = "";
				DataTypes.RobotState f = e.Pos;
				// A position shows its number, the translation from the matrix's fourth column, A,
				// B, C and the first external axis.
				values[cntPos] += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", e.Number);
				values[cntPos] += " x=" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", f.mat[0, 3]);
				values[cntPos] += " y=" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", f.mat[1, 3]);
				values[cntPos] += " z=" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", f.mat[2, 3]);
				values[cntPos] += " - A=" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", f.A);
				values[cntPos] += " B=" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", f.B);
				values[cntPos] += " C=" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", f.C);
				values[cntPos] += " E1=" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", f.axis[6]);
				
				cntPos++;
			}

			return N;
		}
	}
}
