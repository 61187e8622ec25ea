using System;
using System.IO;
using System.Xml;
using BooleanLogicParser;
using DataTypes;
using Programs;
using Xunit;

namespace DravaLix.Tests
{
    public class BooleanLogicParserTests
    {
        static ProgramMemory Memory()
        {
            TestEnvironment.Prepare();
            var memory = new ProgramMemory(0);
            memory.Store(new MemoryPosition("counter", 3));
            memory.Store(new MemoryPosition("p1", new RobotState(100, 0, 0)));
            return memory;
        }

        static bool Evaluate(string condition, ProgramMemory memory)
        {
            var din = new bool[64];
            din[1] = true;
            var gsig = new bool[GlobalSignalsSingleton.ChannelCount];
            gsig[4] = true;
            var parser = new BooleanLogicParserFrontend();
            parser.SetExpression(condition);
            parser.Memory = memory;
            return parser.GetCurrentResult(memory, din, gsig, new RobotState());
        }

        [Fact]
        public void IfBranchesOnInputSignalAndNumberVariable()
        {
            ProgramMemory memory = Memory();
            CommandIf cmd;
            using (var reader = new XmlTextReader(new StringReader("<If Nr=\"1\" Condition=\"DIN2 and gsig5 and Counter != 4\" Descr=\"\" />")))
            {
                reader.MoveToContent();
                cmd = (CommandIf)Command.FromXML(reader);
            }
            cmd.Memory = memory;
            cmd.Successor2 = 2;
            cmd.Successor3 = 5;
            var cp = new RobotState();
            cp.digitalIn[1] = true;
            GlobalSignalsSingleton.Instance.SetSignalState(4, true);
            try
            {
                cmd.Init(ReplayMode.Single);
                Assert.Equal(2, cmd.Interpolate(TimeSpan.Zero, 1, ref cp, ReplayMode.Single));
                memory.Store(new MemoryPosition("counter", 4));
                cmd.Init(ReplayMode.Single);
                Assert.Equal(5, cmd.Interpolate(TimeSpan.Zero, 1, ref cp, ReplayMode.Single));
            }
            finally
            {
                GlobalSignalsSingleton.Instance.SetSignalState(4, false);
            }
        }

        [Theory]
        [InlineData("counter == 3 and counter = 3 and counter <> 2", true)]
        [InlineData("counter < 3 or counter > 3", false)]
        [InlineData("counter <= 3 && counter >= 3 && p1.x >= 99.5", true)]
        [InlineData("not din2 || !gsig5", false)]
        [InlineData("din1 | din2 & gsig1", false)]
        [InlineData("din1 | (din2 & gsig5)", true)]
        [InlineData("!(din1 | counter != 3) & (gsig5 & (din2 | din3))", true)]
        [InlineData("din1 & !din3 | din2", true)]
        public void ConditionCombinesComparisonsLeftToRight(string condition, bool expected)
        {
            Assert.Equal(expected, Evaluate(condition, Memory()));
        }

        [Theory]
        [InlineData("din2 and (counter > 2")]
        [InlineData("din2 and")]
        [InlineData("din2 and or din3")]
        [InlineData("counter >")]
        [InlineData("din2 ; din3")]
        [InlineData("missing == 1")]
        public void MalformedConditionIsRefused(string condition)
        {
            ProgramMemory memory = Memory();
            Exception ex = Record.Exception(() => Evaluate(condition, memory));
            Assert.Equal(typeof(Exception), (ex?.InnerException ?? ex)?.GetType());
        }
    }
}
