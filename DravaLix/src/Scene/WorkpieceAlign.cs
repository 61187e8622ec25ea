/*
 * Collects three pairs of points, each the position taken from the translation column of a pose.
 * Virtual points come from the blackboard's selection position, and real points come from the
 * active robot's current pose. Apply then shifts the offset of element elementNr so that the first
 * virtual point moves onto the first real one. Each store button fills one slot and refreshes
 * every coordinate and distance label, so the user can compare the triangle side lengths of both
 * sets. Points stay stored, so any single slot can be taken again before Apply is pressed.
 */
using System;
using System.Windows.Forms;
using DataTypes;

namespace Scene
{
    public partial class WorkpieceAlign : Form
    {
        /// <summary>
        /// Blackboard element whose offset Apply changes. It defaults to 0, so a caller must set it
        /// before Apply is used.
        /// </summary>
        public int elementNr;       // Robot or Object
        DataTypes.Vector3[] virtualPoints = new DataTypes.Vector3[3];  // storing the points makes fine-corrections possible (null: not stored yet)
        DataTypes.Vector3[] realPoints = new DataTypes.Vector3[3];  // storing the points makes fine-corrections possible (null: not stored yet)
        /// <summary>
        /// Entry i holds the distance from point i to point (i+1) mod 3, so [0] is P1-P2, [1] is
        /// P2-P3 and [2] is P3-P1. A value is only computed once both of its endpoints are stored.
        /// </summary>
        double[] virtualDist = new double[3];   // distance between the points
        double[] realDist = new double[3];      // distance between the points

        public WorkpieceAlign()
        {
            InitializeComponent();
        }

        private void storeVirtualPoint(int nr)
        {
            DataTypes.RobotState state = new DataTypes.RobotState(DataTypes.Blackboard.Instance.selectionPos);
            // Column 3 of the pose matrix is its translation, so only the position is kept and the
            // orientation is dropped.
            virtualPoints[nr] = new DataTypes.Vector3(state.mat.GetColumnVector(3));

            // All three labels are refreshed, not just slot nr, so the display always mirrors the
            // whole array.
            if (virtualPoints[0] != null)
                labelV1.Text = virtualPoints[0].ToString();
            else
                labelV1.Text = "n/a";

            if (virtualPoints[1] != null)
                labelV2.Text = virtualPoints[1].ToString();
            else
                labelV2.Text = "n/a";

            if (virtualPoints[2] != null)
                labelV3.Text = virtualPoints[2].ToString();
            else
                labelV3.Text = "n/a";

            // distances between the virtual points
            if (virtualPoints[0] != null && virtualPoints[1] != null)
            {
                virtualDist[0] = Vector3.Magnitude(virtualPoints[0] - virtualPoints[1]);
                labelDV1.Text = virtualDist[0].ToString();
            }
            else
                labelDV1.Text = "n/a";
            if (virtualPoints[1] != null && virtualPoints[2] != null)
            {
                virtualDist[1] = Vector3.Magnitude(virtualPoints[1] - virtualPoints[2]);
                labelDV2.Text = virtualDist[1].ToString();
            }
            else
                labelDV2.Text = "n/a";
            if (virtualPoints[2] != null && virtualPoints[0] != null)
            {
                virtualDist[2] = Vector3.Magnitude(virtualPoints[2] - virtualPoints[0]);
                labelDV3.Text = virtualDist[2].ToString();
            }
            else
                labelDV3.Text = "n/a";

            // Only storing a virtual point sets this status; storing a real point leaves it
            // unchanged.
            labelStatus.Text = "in work...";
        }

        private void storeRealPoint(int nr)
        {
            // The real point comes from the robot currently active on the blackboard, found by its
            // name and type, not from elementNr.
            int blackboardNr = DataTypes.Blackboard.Instance.GetNr(DataTypes.Blackboard.Instance.ActiveRobotName, DataTypes.Blackboard.Instance.ActiveRobotType);
            DataTypes.RobotState state = new DataTypes.RobotState();
            DataTypes.Blackboard.Instance.GetPose(blackboardNr, ref state);
            realPoints[nr] = new DataTypes.Vector3(state.mat.GetColumnVector(3));

            if (realPoints[0] != null)
                labelR1.Text = realPoints[0].ToString();
            else
                labelR1.Text = "n/a";

            if (realPoints[1] != null)
                labelR2.Text = realPoints[1].ToString();
            else
                labelR2.Text = "n/a";

            if (realPoints[2] != null)
                labelR3.Text = realPoints[2].ToString();
            else
                labelR3.Text = "n/a";

            // distances between the real points
            if (realPoints[0] != null && realPoints[1] != null)
            {
                // Same index pairing as virtualDist, so matching entries of the two arrays can be
                // compared side by side.
                realDist[0] = Vector3.Magnitude(realPoints[0] - realPoints[1]);
                labelDR1.Text = realDist[0].ToString();
            }
            else
                labelDR1.Text = "n/a";
            if (realPoints[1] != null && realPoints[2] != null)
            {
                realDist[1] = Vector3.Magnitude(realPoints[1] - realPoints[2]);
                labelDR2.Text = realDist[1].ToString();
            }
            else
                labelDR2.Text = "n/a";
            if (realPoints[2] != null && realPoints[0] != null)
            {
                realDist[2] = Vector3.Magnitude(realPoints[2] - realPoints[0]);
                labelDR3.Text = realDist[2].ToString();
            }
            else
                labelDR3.Text = "n/a";
        }

        /// <summary>
        /// Calculates how much the robot needs to be moved
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonApply_Click(object sender, EventArgs e)
        {
            // difference between the two systems is basically an offset to the robot's workspace
            // virtual point = new real - new virtual + old virtual
            // we don't change the orientation, so rotations stay identical
            // (point - other point1) in world coords, not inside the coord system

            if (Array.IndexOf(virtualPoints, null) >= 0 || Array.IndexOf(realPoints, null) >= 0)
                return;

            // first matrix: virtual points
            DataTypes.Vector3 v1 = new DataTypes.Vector3(virtualPoints[1] - virtualPoints[0]);
            // Each point set builds a frame with origin P1 and edge vectors P2-P1 and P3-P1.
            DataTypes.Vector3 v2 = new DataTypes.Vector3(virtualPoints[2] - virtualPoints[0]);
            DataTypes.Vector3 v3 = new DataTypes.Vector3();
            // CreateCoordSystem gets the vectors by ref in the order v1, v3, v2, and whatever it
            // leaves in them becomes columns 0, 1 and 2, with P1 as column 3.
            DataTypes.Vector3.CreateCoordSystem(ref v1, ref v3, ref v2);
            DataTypes.Matrix44 virt = new DataTypes.Matrix44();
            virt.SetColumnVector(0, v1);
            virt.SetColumnVector(1, v2);
            virt.SetColumnVector(2, v3);
            virt.SetColumnVector(3, virtualPoints[0]);

            // second matrix: real points
            v1 = new DataTypes.Vector3(realPoints[1] - realPoints[0]);
            v2 = new DataTypes.Vector3(realPoints[2] - realPoints[0]);
            v3 = new DataTypes.Vector3();
            DataTypes.Vector3.CreateCoordSystem(ref v1, ref v3, ref v2);
            DataTypes.Matrix44 real = new DataTypes.Matrix44();
            real.SetColumnVector(0, v1);
            real.SetColumnVector(1, v2);
            real.SetColumnVector(2, v3);
            real.SetColumnVector(3, realPoints[0]);

            // difference: get offset for the object
            // current offset
            Vector3 tmpPos = new Vector3();
            Vector3 tmpOr = new Vector3();
            // The offset is real P1 plus the active robot's offset position minus virtual P1. For
            // example, real P1 (110,5,0), robot offset (0,0,50) and virtual P1 (100,0,0) give
            // (10,5,50).
            DataTypes.Blackboard.Instance.GetOffset(DataTypes.Blackboard.Instance.ActiveRobotName, DataTypes.Blackboard.Instance.ActiveRobotType, ref tmpPos, ref tmpOr);
            // position of first real point of the object
            DataTypes.Vector3 offset = new Vector3(real.GetColumnVector(3) + tmpPos - virt.GetColumnVector(3));

            // add to this objects current offset
            Vector3 objPos = new Vector3();
            Vector3 objOr = new Vector3();
            // The computed offset is added to elementNr's existing offset, and its orientation is
            // written back unchanged. For example, an offset of (200,0,0) becomes (210,5,50).
            // Because the stored points are not cleared, each further Apply adds the same offset
            // again.
            DataTypes.Blackboard.Instance.GetOffset(elementNr, ref objPos, ref objOr);
            objPos += offset;
            DataTypes.Blackboard.Instance.SetOffset(elementNr, objPos, objOr);
        }

        /// <summary>
        /// Each handler passes a zero-based slot, so the P1 buttons store index 0 and the P3
        /// buttons store index 2.
        /// </summary>
        private void buttonStoreReal3_Click(object sender, EventArgs e)
        {
            storeRealPoint(2);
        }

        private void buttonStoreVirt1_Click(object sender, EventArgs e)
        {
            storeVirtualPoint(0);
        }

        private void buttonStoreReal1_Click(object sender, EventArgs e)
        {
            storeRealPoint(0);
        }

        private void buttonStoreVirt2_Click(object sender, EventArgs e)
        {
            storeVirtualPoint(1);
        }

        private void buttonStoreReal2_Click(object sender, EventArgs e)
        {
            storeRealPoint(1);
        }

        private void buttonStoreVirt3_Click(object sender, EventArgs e)
        {
            storeVirtualPoint(2);
        }
    }
}
