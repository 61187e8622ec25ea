using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using System.Xml;
using System.IO;

using System.Linq;
using Programs;
using DataTypes;
using DravaLix;

namespace BooleanLogicParser
{
    /// <summary>
    /// User input is represented as a Boolean logic expression.
    ///
    /// Example:
    ///
    /// A == true or (A == false and B == true)
    ///
    /// stands for "If $a has the value true, or $a has the value false and $b has the value true"
    /// </summary>
    public class BooleanLogicParserFrontend
          : Command
    {
        // Initialize logger
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Evaluator eval;

        /// <summary>
        /// Exception class for Boolean logic errors
        /// </summary>
        public class BooleanLogicException : Exception
        {
            public BooleanLogicException(string message, Exception ex) : base(message, ex)
            {}
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public BooleanLogicParserFrontend()
        {
        }

        /// <summary>
        /// Set the expression to be evaluated
        /// </summary>
        /// <param name="expression">Boolean expression string</param>
        public void SetExpression(string expression)
        {
            // Tokenizing happens once here; GetCurrentResult must not be called before
            // SetExpression or eval is null.
            var input = new Tokenizer(expression).Tokenize();
            eval = new Evaluator(input);
        }

        /// <summary>
        /// Get the result of the boolean expression string
        /// </summary>
        /// <param name="currentMem"></param>
        /// <param name="currentDIn"></param>
        /// <param name="currentGIn"></param>
        /// <param name="rs"></param>
        /// <param name="simulate">Simulate only</param>
        /// <returns>The Boolean result</returns>
        public bool GetCurrentResult(ProgramMemory currentMem, bool[] currentDIn, bool[] currentGIn, RobotState rs, bool simulate = false)
        {
            try
            {
                eval.Memory = Memory;
                // Variables, inputs and robot state are substituted into tokens before comparisons
                // are solved.
                eval.ReplaceVariable(currentMem, currentDIn, currentGIn, rs, simulate);
                // After solving comparisons only Boolean values, operators and parentheses may
                // remain.
                var list = eval.SolveComparations();
                // Throw error if tokenized Boolean expression contains invalid tokens
                // In this case, variables in the expression have been replaced before evaluating the expression
                // So if something is still unknown here, there was a problem
                int numTokens = list.Count();
                for (int i = 0; i < numTokens; i++)
                {
                    // Token types are checked by full type name, so renaming or moving a token
                    // class breaks this check.
                    var tokenType = list.ElementAt(i).GetType().ToString();
                    if (tokenType != "BooleanLogicParser.TrueToken"
                        && tokenType != "BooleanLogicParser.FalseToken"
                        && tokenType != "BooleanLogicParser.AndToken"
                        && tokenType != "BooleanLogicParser.OrToken"
                        && tokenType != "BooleanLogicParser.NegationToken"
                        && tokenType != "BooleanLogicParser.OpenParenthesisToken"
                        && tokenType != "BooleanLogicParser.ClosedParenthesisToken")
                    {
                        // The list still contains unparsed tokens here

                        // Alert invalid conditions
                        throw new Exception(App.LoadString("BooleanLogicParserFrontend_InvalidConditionEx"));
                    }
                }

                var parser = new Parser(list);
                return parser.Parse();

            }
            catch (Exception e)
            {
                // Every failure, including the invalid-token case above, is rethrown as
                // BooleanLogicException with the original as inner exception.
                throw new BooleanLogicException(App.LoadString("BooleanLogicParserFrontend_ErrorInCondition", e.Message), e);
            }
        }

        /// <summary>
        /// Checks that the expression evaluates; throws BooleanLogicException if not and returns
        /// the result for all inputs false and unknown variables 0.
        /// </summary>
        public bool Simulate()
        {
            Kinematic.RobotMaster rm = Kinematic.KinematicsManager.Instance.GetActiveRobot();
            // Dummy memory, zeroed inputs and a fresh robot state are used only to check that the
            // expression evaluates; without an active robot there is no kinematic to hand on.
            ProgramMemory mem = (Memory != null) ? Memory : new ProgramMemory(0, rm?.kinematicSimulation);
            return GetCurrentResult(mem, new bool[Kinematic.RobotMaster.InputPortCount],
                new bool[GlobalSignalsSingleton.ChannelCount], new RobotState(), true);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
        }

        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            return 0;
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            return false;
        }
    }
}
