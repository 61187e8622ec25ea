using System;
using System.Windows.Forms;
using DataTypes;
using System.Drawing;

namespace Programs
{
	/// <summary>
	/// Shows a form to listen to a rising signal on a digital input channel
	/// </summary>
	public partial class ProbingListener : Form
    {
        private int robotNr = 0;
        private RobotState rs;
        private Interpolator recorder = null;
        private bool currentState = false;
        private bool oldState = false;
        /// <summary>
        /// Digital input channel watched by the timer for the probe signal.
        /// </summary>
        private int signalChannel = 2;
        private Vector3 xTouch; // XTouch
        private Vector3 zTouch; // ZTouch
        /// <summary>
        /// Counts touches in pairs: 0 means the next touch supplies Z, 1 means it supplies X and
        /// completes a point.
        /// </summary>
        private int touchCnt = 0;

        /// <summary>
        /// Form listens to Signal on specific IO channel for projected zwert
        /// </summary>
        public ProbingListener()
        {
            this.InitializeComponent();
            // rs is filled once here so AddProjectedPoint and buttonAddJoint_Click have a pose
            // before any touch.
            Blackboard.Instance.GetPose(robotNr, ref rs);
            this.recorder = new Interpolator(robotNr);
        }

        /// <summary>
        /// Starts or stops the listening timer
        /// </summary>
        private void buttonStart_Click(object sender, EventArgs e)
        {
            if (timer1.Enabled)
            {
                timer1.Enabled = false;
                this.buttonStart.Text = "Start Listening";
            }
            else
            {
                timer1.Enabled = true;
                this.buttonStart.Text = "Stop Listening";
            }
        }

        /// <summary>
        /// Adds Joint definition to interpolator
        /// </summary>
        private void buttonAddJoint_Click(object sender, EventArgs e)
        {
            Blackboard.Instance.GetPose(this.robotNr, ref rs);
            this.recorder.AddJoint(rs);
            this.textBox.Text += System.Environment.NewLine + "Intermediate recorded";
        }

        /// <summary>
        /// Saves the recorded XML to a file
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();

            saveFileDialog1.Filter = "Program Files (*.xml)|*.xml|All Files (*.*)|*.*";
            saveFileDialog1.InitialDirectory = "..\\..\\Data\\Programs\\";

            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                string path = saveFileDialog1.FileName;
                recorder.WriteProgram(path);
                this.textBox.Text += System.Environment.NewLine + "Program written";

            }
        }

        /// <summary>
        /// Adds path by using X and Z values captures before
        /// </summary>
        private void AddProjectedPoint()
        {
            // Use the Y distance from the RS, but use the XZ from Touch points
            Vector3 newVec = new Vector3();
            newVec.x = xTouch.x;
            // Y comes from the pose at the second touch, since rs is refreshed on every touch
            // before this call.
            newVec.y = rs.mat.GetColumnVector(3).y;
            newVec.z = zTouch.z;

            // Save a LIN motion to the point
            RobotState newPose = new RobotState(rs);
            // The copied pose keeps its orientation; only the translation column is replaced.
            newPose.mat.SetColumnVector(3, newVec);
            this.recorder.AddLin(newPose);
            this.textBox.Text += System.Environment.NewLine + "Point recorded";

        }
        /// <summary>
        /// Prints out robot posotion and checks digital input signals
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            this.currentState = GlobalSignalsSingleton.Instance.GetSignalState(this.signalChannel);
            // Only changes are acted on, and only the switch to on records a pose, so a held
            // signal records once per press.
            if (this.currentState != this.oldState)
            {
                this.oldState = this.currentState;
                if (currentState == true)
                {
                    rs = new RobotState();
                    Blackboard.Instance.GetPose(this.robotNr, ref rs);
                    this.textBox.Text += System.Environment.NewLine;
                    if (touchCnt == 0)
                    {
                        this.zTouch = rs.mat.GetColumnVector(3);
                        this.textBox.Text += "z Signal found at " + zTouch.ToString();
                    }
                    else if (touchCnt == 1)
                    {
                        this.xTouch = rs.mat.GetColumnVector(3);
                        this.textBox.Text += "x Signal found at " + xTouch.ToString();
                        this.AddProjectedPoint();
                    }
                    this.touchCnt++;
                    // After the second touch the counter wraps to 0, so the next touch starts a
                    // new Z/X pair.
                    if (this.touchCnt > 1)
                        this.touchCnt = 0;
                }
            }
        }
	}
}
