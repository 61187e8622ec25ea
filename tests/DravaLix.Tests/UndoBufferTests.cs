/*
 * Checks the undo buffer's ordering rules. Pop undoes the latest entry, Stash redoes the latest
 * undone one, and a push after an undo empties the redo side. It also checks that a program
 * written command by command, as the editor saves it, is read back by the robot's interpreter with
 * its branch links set.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using DataTypes;
using DravaLix.PkgTextEdit;
using Kinematic;
using Programs;
using Xunit;

namespace DravaLix.Tests
{
    public class UndoBufferTests
    {
        [Fact]
        public void UndoThenRedoReturnsTheSameOperations()
        {
            var buffer = new UndoBuffer();
            var insert = new InsertOperation(2, new System.Collections.Generic.List<string> { "<Joint />" });
            var swap = new SwapCommands(2, 3);
            buffer.Push(insert);
            buffer.Push(swap);

            // Pop is last in, first out; Stash then returns the undone entries in their original
            // order, insert before swap.
            Assert.Same(swap, buffer.Pop());
            Assert.Same(insert, buffer.Pop());
            Assert.False(buffer.CanUndo);
            Assert.Same(insert, buffer.Stash());
            Assert.Same(swap, buffer.Stash());
            Assert.False(buffer.CanRedo);
        }

        [Fact]
        public void EditAfterUndoDropsTheRedoEntriesAndDeletionsReinsertInOrder()
        {
            var buffer = new UndoBuffer();
            var insert = new InsertOperation(1, new System.Collections.Generic.List<string> { "<Comment Nr=\"1\" Descr=\"a\" />" });
            var deletion = new DeleteOperation();
            // The rows are added as 5 then 2; the checks at the end read them back sorted, with 2
            // first.
            deletion.Add(5, "<EndIf />");
            deletion.Add(2, "<If />");
            buffer.Push(insert);
            buffer.Push(deletion);
            Assert.Same(deletion, buffer.Pop());

            var change = new ValueChange(1, "<Comment Nr=\"1\" Descr=\"a\" />", "<Comment Nr=\"1\" Descr=\"b\" />");
            buffer.Push(change);
            // The new push discards the undone deletion, so it can no longer be redone.
            Assert.False(buffer.CanRedo);
            Assert.Same(change, buffer.Pop());
            Assert.Same(insert, buffer.Pop());
            Assert.False(buffer.CanUndo);

            Assert.Equal(2u, deletion.Number(0));
            Assert.Equal("<If />", deletion.Xml(0));
            Assert.Equal(5u, deletion.Number(1));
        }

        [Fact]
        public void ProgramWrittenAsTheEditorSavesItIsLoadedByTheInterpreter()
        {
            string root = TestEnvironment.Prepare();
            KinematicsManager km = KinematicsManager.Instance;
            // Reset first, so the Mover4 robot gets index 0 whatever robots earlier tests added.
            km.Reset();
            try
            {
                Assert.True(km.AddRobot("Mover4", "Mover4"));
                Blackboard.Instance.toolNames[0] = "";
                Blackboard.Instance.ActiveRobot = 0;

                var pose = new RobotState(200, 50, 300);
                pose.axis[0] = 12.5;
                var joint = new CommandJoint(pose, 40);
                var ifCommand = new CommandIf { expression = "din1 and myNrVar != 3" };
                var wait = new CommandWait { type = 0, waitTime = 1500, expression = "True" };
                var loop = new CommandLoop { opMode = 0, loopCnt = 7, expression = "True" };
                var comment = new CommandComment(0, true) { comment = "done" };
                Command[] commands =
                {
                    new FakeCommandStart("Mover4", "Mover4", "", "", "", ""), joint, ifCommand, wait,
                    new FakeCommandElse(), new CommandDIO(3, true), new FakeCommandEndIf(), loop,
                    new CommandLinear(pose, 250), new FakeCommandEndLoop(), comment
                };

                // The header attributes come from the blackboard's entries for robot 0.
                string name = null, type = null, simpleType = null, gripper = null;
                Blackboard.Instance.GetNameAndType(0, ref name, ref type, ref simpleType);
                Blackboard.Instance.GetGripperType(0, ref gripper);
                string file = Path.Combine(root, "Data", "Programs", "EditorSaved.xml");
                using (var stream = File.Create(file))
                using (var tw = new XmlTextWriter(stream, Encoding.UTF8))
                {
                    tw.Formatting = Formatting.Indented;
                    tw.WriteStartDocument();
                    tw.WriteStartElement("Program");
                    tw.WriteStartElement("Header");
                    tw.WriteAttributeString("RobotName", name);
                    tw.WriteAttributeString("RobotType", simpleType);
                    tw.WriteAttributeString("GripperType", gripper);
                    tw.WriteAttributeString("Software", App.SWNameShort + " " + App.SWVersion);
                    tw.WriteEndElement();
                    // Eleven elements are written, one per command, including the start, else,
                    // end-if and end-loop markers.
                    foreach (Command command in commands)
                        command.WriteToXml(tw);
                    tw.WriteEndElement();
                    tw.WriteEndDocument();
                }

                km.Robot(0).LoadProgram(file);
                RobotProgram program = km.Robot(0).Ipo.Program(0);
                // Seven of the eleven entries come back, because the start, else, end-if and
                // end-loop markers are not counted. That leaves joint 0, if 1, wait 2, DIO 3, loop
                // 4, linear 5 and comment 6.
                Assert.Equal(7, program.CountCommands);
                var loadedJoint = Assert.IsType<CommandJoint>(program.Command(0));
                Assert.Equal(12.5, loadedJoint.targetPos.axis[0], 3);
                var loadedIf = Assert.IsType<CommandIf>(program.Command(1));
                Assert.Equal("din1 and myNrVar != 3", loadedIf.expression);
                // The if's links are 2 (the wait, first after If), 3 (the DIO after Else) and 4
                // (the loop after EndIf).
                Assert.Equal(new[] { 2, 3, 4 }, new[] { loadedIf.Successor2, loadedIf.Successor3, loadedIf.Successor });
                Assert.Equal(1500, Assert.IsType<CommandWait>(program.Command(2)).waitTime);
                Assert.True(Assert.IsType<CommandDIO>(program.Command(3)).state);
                Assert.Equal(7, Assert.IsType<CommandLoop>(program.Command(4)).loopCnt);
                // mat[0,3] is the x translation, so the 200 passed to the RobotState constructor
                // must survive the save and load.
                Assert.Equal(200, Assert.IsType<CommandLinear>(program.Command(5)).targetPos.mat[0, 3], 3);
                Assert.Equal("done", Assert.IsType<CommandComment>(program.Command(6)).comment);
            }
            finally
            {
                // Reset again, so later tests start without this robot.
                km.Reset();
            }
        }
    }
}
