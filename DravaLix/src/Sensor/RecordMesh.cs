namespace Sensor {
    using DataTypes;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Forms;
    using System.IO;
    using System.Reflection;
    using log4net;

    public partial class RecordMesh : Form {
        //logging
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only ever appended to, so stopping and restarting recording extends the same cloud, and
        /// saving writes everything recorded since the form opened.
        /// </summary>
        List<Vector3> globalList = new List<Vector3>();
        /// <summary>
        /// Sensor mounting offset, added in sensor axes before the pose transform.
        /// </summary>
        Vector3 sensorOffset = new Vector3();

        public RecordMesh() {
            InitializeComponent();
            sensorOffset.x = -50;
            sensorOffset.y = 0;
            sensorOffset.z = -100;
        }

        private void buttonStartRec_Click(object sender, EventArgs e) {
            if (timer1.Enabled == false) {
                // Ticks that find no change flag add nothing, so this interval sets the polling
                // rate, not the point rate.
                timer1.Interval = 10;
                timer1.Enabled = true;
                buttonStartRec.Text = "Stop Rec";
            } else {
                timer1.Enabled = false;
                buttonStartRec.Text = "Start Rec";
            }
        }

        private void timer1_Tick(object sender, EventArgs e) {

            RobotState globalPos = new RobotState();
            // The pose is read on every tick, even when no new scan has arrived.
            Blackboard.instance.GetPoseGlobal(0, ref globalPos);

            //if we have new data yet
            if (Blackboard.instance.flagSensorReadingsHaveChanged == true) {
                List<SensorPoint> recSensorList = new List<SensorPoint>();
                Blackboard.instance.GetSensorReadings(0, ref recSensorList);

                //update data
                int nrPoints = recSensorList.Count();
                for (int i = 0; i < nrPoints; i++) {
                    // Only points with intensity above 50 are kept.
                    if (i % 1 == 0 && recSensorList[i].intensity > 50) {
                        Vector3 globalPoint = new Vector3();
                        // Scan x becomes y and scan z stays z, e.g. a scan point (100, 300)
                        // becomes (-50, 100, 200) before the pose matrix applies.
                        globalPoint.x = sensorOffset.x;
                        globalPoint.y = (float)(sensorOffset.y + recSensorList[i].x);
                        globalPoint.z = (float)(sensorOffset.z + recSensorList[i].z);
                        globalPoint = globalPos.mat * globalPoint;
                        globalList.Add(globalPoint);
                    }
                }
                label1.Text = globalList.Count().ToString();
            }
        }

        private void buttonSave_Click(object sender, EventArgs e) {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Point Cloud Data (*.pcd)|*.pcd| Stanford (*.ply)|*.ply| All Files (*.*)|*.*";
            saveFileDialog.InitialDirectory = @"..\..\Data\Programs\";
            if (saveFileDialog.ShowDialog() == DialogResult.OK) {

                //get the format
                string filename = saveFileDialog.FileName;
                // The text after the last dot picks the writer. The match is case-sensitive, and
                // the label reports the write only when a writer wrote the file.
                string[] filenameFormat = filename.Split(new char[] { '.' });
                string fileFormat = filenameFormat[filenameFormat.Length - 1];
                bool written = false;
                if (fileFormat == "pcd") {
                    written = WriteDataPCD(filename);
                } else if (fileFormat == "ply") {
                    written = WriteDataPLY(filename);
                }
                if (written) {
                    label1.Text += Environment.NewLine + "Program written";
                }
            }
        }

        /// <summary>
        /// Writes ASCII PLY. The vertex count in the header must match the number of lines that
        /// follow. An empty cloud returns before the file is created. True when the file was
        /// written.
        /// </summary>
        bool WriteDataPLY(string filename) {
            try {
                int globalSize = globalList.Count();
                if (globalSize == 0) {
                    return false;
                }

                StreamWriter writer = new StreamWriter(filename);
                writer.WriteLine("ply");
                writer.WriteLine("format ascii 1.0");
                writer.WriteLine("comment - Generated by Northwind Automation RecordMesh");
                string text = "element vertex " + globalSize.ToString();
                writer.WriteLine(text);
                writer.WriteLine("property float x");
                writer.WriteLine("property float y");
                writer.WriteLine("property float z");
                writer.WriteLine("end_header");
                //end header
                for (int i = 0; i < globalSize; i++) {
                    // Up to two decimals, with a point as the decimal separator.
                    text = globalList[i].x.ToString("0.##", CultureInfo.InvariantCulture) + " " +
                        globalList[i].y.ToString("0.##", CultureInfo.InvariantCulture) + " " +
                        globalList[i].z.ToString("0.##", CultureInfo.InvariantCulture);
                    writer.WriteLine(text);
                }
                writer.Flush();
                writer.Close();
                return true;
            } catch (Exception e) {
                log.ErrorFormat("Could not write mesh file: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes ASCII PCD as one unorganized row: WIDTH is the point count and the height is 1,
        /// so POINTS equals WIDTH. An empty cloud creates no file. True when the file was written.
        /// </summary>
        bool WriteDataPCD(string filename) {
            try {
                int globalSize = globalList.Count();
                if (globalSize == 0) {
                    return false;
                }

                StreamWriter writer = new StreamWriter(filename);
                writer.WriteLine("# .PCD v.5 - Point Cloud Data file format");
                writer.WriteLine("VERSION .5");
                writer.WriteLine("FIELDS x y z");
                writer.WriteLine("SIZE 4 4 4");
                writer.WriteLine("TYPE F F F");
                writer.WriteLine("COUNT 1 1 1");
                string text = "WIDTH " + globalSize.ToString();
                writer.WriteLine(text);
                writer.WriteLine("HEIGHT 1");
                text = "POINTS " + globalSize.ToString();
                writer.WriteLine(text);
                writer.WriteLine("DATA ascii");
                //end header

                double x = 0, z = 0;
                double y = z;
                // Divides by 1000 before writing, e.g. 1234.5 becomes 1.2345. The PLY writer does
                // not scale.
                double scale = 0.001;//z/1000
                for (int i = 0; i < globalSize; i++) {
                    x = scale * globalList[i].x;
                    y = scale * globalList[i].y;
                    z = scale * globalList[i].z;
                    // Five decimals keep detail below one unit after the division.
                    text = x.ToString("0.#####", CultureInfo.InvariantCulture) + " " +
                    y.ToString("0.#####", CultureInfo.InvariantCulture) + " " +
                    z.ToString("0.#####", CultureInfo.InvariantCulture);
                    writer.WriteLine(text);
                }
                writer.Flush();
                writer.Close();
                return true;
            } catch (Exception e) {
                log.ErrorFormat("Could not write mesh file: {0}", e.Message);
                return false;
            }
        }
    }
}
