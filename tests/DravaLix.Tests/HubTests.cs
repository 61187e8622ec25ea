/*
 * Checks the pose store on Blackboard.Instance with its PoseChanged event and the ProgramMemory
 * views of that pose, the start-up XML that ComCentral.Instance rewrites, and FilterAverage,
 * AlphanumericComparer and RingBuffer on their own. Tests that change the shared pose, an event
 * subscription or the start-up file undo it in a finally block, so later tests start from the same
 * state.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DataTypes;
using Programs;
using Xunit;

namespace DravaLix.Tests
{
    public class HubTests
    {
        [Fact]
        public void PoseOfOneRobotIsReadBackAndFollowedByThatRobotsMemoryOnly()
        {
            TestEnvironment.Prepare();
            var memory0 = new ProgramMemory(0);
            var memory1 = new ProgramMemory(1);
            var raised = new List<int>();
            Kinematic.RobotChangedHandler handler = nr => raised.Add(nr);
            Blackboard.Instance.PoseChanged += handler;
            try
            {
                var pose = new RobotState(120, -40, 300);
                Blackboard.Instance.SetPose(2 * 1, pose);
                // Zeroing the caller's object after SetPose must not reach the stored pose,
                // because the read-back below still expects x = 120.
                pose.mat[0, 3] = 0;

                RobotState back = null;
                Blackboard.Instance.GetPose(2 * 1, ref back);
                Assert.Equal(120, back.mat[0, 3], 3);
                // SetPose with 2 * 1, which is 1, raises PoseChanged once, reporting 1, and only
                // the memory built with 1 follows the new #position.
                Assert.Equal(new[] { 1 }, raised);
                Assert.Equal(120, memory1.GetPosition("#position").mat[0, 3], 3);
                Assert.NotEqual(120, memory0.GetPosition("#position").mat[0, 3], 3);
            }
            finally
            {
                Blackboard.Instance.PoseChanged -= handler;
                Blackboard.Instance.SetPose(2 * 1, new RobotState());
            }
        }

        // Reads the StartUp element as DravaLixControl.InitializeProject does.
        static string ReadStartUp(string file, out bool startScreen, out string fps)
        {
            string project = "";
            startScreen = false;
            fps = null;
            using (var reader = new XmlTextReader(file))
            {
                reader.XmlResolver = null;
                reader.MoveToContent();
                // MoveToContent stops on the root element and the first Read moves past it, so the
                // root itself is never tested; every later element is.
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                        continue;
                    // StartsWith accepts any element name that begins with StartUp. GetAttribute
                    // gives null for a missing Project, and that null replaces the empty default.
                    if (reader.Name.StartsWith("StartUp"))
                    {
                        project = reader.GetAttribute("Project");
                        string s = reader.GetAttribute("StartScreen");
                        // A missing StartScreen counts as true; a value bool.Parse rejects, such
                        // as "yes", throws.
                        startScreen = s == null || bool.Parse(s);
                    }
                    if (reader.Name == "Graphics")
                        fps = reader.GetAttribute("FPS");
                }
            }
            return project;
        }

        [Fact]
        public void StartupSettingsWrittenByComCentralAreReadAtTheNextStart()
        {
            // Prepare returns the test root, and the start-up file sits directly in it. Its
            // shipped text is kept so that finally can restore it.
            string file = Path.Combine(TestEnvironment.Prepare(), "BELBEFENFrontend.xml");
            string shipped = File.ReadAllText(file);
            try
            {
                bool startScreen;
                string fps;
                ComCentral.Instance.UpdateProjectInStartupXMLFile("Other.prj");
                ComCentral.Instance.UpdateStartScreenInStartupXMLFile(true);
                Assert.Equal("Other.prj", ReadStartUp(file, out startScreen, out fps));
                Assert.True(startScreen);
                Assert.Equal("25", fps);

                // With the file deleted, the next update must create it again. The project reads
                // back as New.prj and the start screen as true.
                File.Delete(file);
                ComCentral.Instance.UpdateProjectInStartupXMLFile("New.prj");
                Assert.Equal("New.prj", ReadStartUp(file, out startScreen, out fps));
                Assert.True(startScreen);
            }
            finally
            {
                File.WriteAllText(file, shipped);
            }
        }

        [Fact]
        public void AverageStartsAtTheFirstValueAndForgetsTheOldest()
        {
            // A window of 100 fed one value returns that value, 0.5, and not 0.5 / 100, so the
            // average covers only the values seen so far.
            var battery = new FilterAverage(100);
            Assert.Equal(0.5, battery.GetNewAverage(0.5), 9);

            var joint = new FilterAverage(10);
            for (int i = 0; i < 10; i++)
                joint.GetNewAverage(0);
            // After ten zeros fill the window of 10, adding 30 drops one zero: (9 * 0 + 30) / 10 =
            // 3. Nine more 30s then leave only 30s.
            Assert.Equal(3, joint.GetNewAverage(30), 9);
            double setPoint = 0;
            for (int i = 0; i < 9; i++)
                setPoint = joint.GetNewAverage(30);
            Assert.Equal(30, setPoint, 9);
        }

        [Fact]
        public void NamesSortInNaturalOrderWithAPrefixFirst()
        {
            var names = new List<string> { "Prog10", "Prog2", "Prog", "Prog1" };
            names.Sort(new DravaLix.PkgDataTypes.AlphanumericComparer());
            // The bare prefix Prog comes first, and digit runs compare by value, so Prog2 precedes
            // Prog10.
            Assert.Equal(new[] { "Prog", "Prog1", "Prog2", "Prog10" }, names);
        }

        [Fact]
        public void RingBufferHandsOutEntriesOldestFirstAcrossTheWrap()
        {
            // The test pushes entries of two ints and fills three of them before the first pop.
            var buf = new RingBuffer(2, 3);
            int[] entry = { 1, -1 };
            buf.Push(entry);
            // Changing the array after Push must not change the stored entry, so index 0 still
            // reads 1, -1.
            entry[0] = 99;
            buf.Push(new[] { 2, -2 });
            buf.Push(new[] { 3, -3 });
            int[] data = new int[2];
            buf.Peek(0, ref data);
            Assert.Equal(new[] { 1, -1 }, data);

            buf.Pop();
            // After one pop, the fourth push comes after the three pushed before, across the wrap.
            // Index 2 then holds the newest entry and index 0 the oldest remaining one.
            buf.Push(new[] { 4, -4 });
            Assert.Equal(3, buf.GetCnt());
            buf.Peek(2, ref data);
            Assert.Equal(new[] { 4, -4 }, data);
            buf.Pop();
            buf.Pop();
            buf.Peek(0, ref data);
            Assert.Equal(new[] { 4, -4 }, data);
            Assert.Equal(1, buf.GetCnt());
        }
    }
}
