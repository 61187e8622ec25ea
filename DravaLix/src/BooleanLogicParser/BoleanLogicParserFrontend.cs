/*
 * Evaluates a boolean condition string against the robot's current program memory, digital inputs
 * and global signals. SetExpression tokenizes the string once and builds an Evaluator. Each
 * GetCurrentResult call then substitutes current variable values, folds comparisons into true or
 * false, checks that only boolean, logic and parenthesis tokens remain, and hands them to a
 * Parser. SetExpression must run before GetCurrentResult, because eval is only created there. The
 * XML overrides do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DravaLix;
using DataTypes;
using Programs;
using System.Reflection;
using System.Xml;

namespace BooleanLogicParser
{
    public class BoleanLogicParserFrontend : Command
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string origExpression;
        private Evaluator eval;

        public BoleanLogicParserFrontend()
        {
            
        }

        public void SetExpression(string expression)
        {
            origExpression = expression;
            var t = new Tokenizer(expression);
            IEnumerable<Token> tokens = t.Tokenize();

            eval = new Evaluator(tokens);
        }

        public bool GetCurrentResult(ProgramMemory currentMem, bool[] currentDIn, bool[] currentGIn, RobotState rs)
        {
            
            // If this command has no Memory, eval.Memory becomes null and ReplaceVariable falls
            // back to currentMem.
            eval.Memory = Memory;
            
            // The return value is not needed here: ReplaceVariable stores its output in the
            // evaluator's internal enumerator, which SolveComparations reads next, so these two
            // calls must stay in this order.
            eval.ReplaceVariable(currentMem, currentDIn, currentGIn, rs); 
            IEnumerable<Token> simplifiedAndComparated  = eval.SolveComparations();

            int l = simplifiedAndComparated.Count();
            for (int i = 0; i < l;i++)
            {
                var e = simplifiedAndComparated.ElementAt(i);
                string name = e.GetType().ToString();
                // The check compares exact runtime type names, so subclasses of these tokens are
                // rejected too. A leftover NumberToken or comparator also fails here, for example
                // a comparison whose side is parenthesised.
                if(name != "BooleanLogicParser.TrueToken"
                    && name != "BooleanLogicParser.FalseToken"
                    && name != "BooleanLogicParser.AndToken"
                    && name!= "BooleanLogicParser.OrToken"
                    && name != "BooleanLogicParser.NegationToken"
                    && name != "BooleanLogicParser.OpenParenthesisToken"
                    && name != "BooleanLogicParser.ClosedParenthesisToken")
                {
                    log.ErrorFormat(App.LoadString("BooleanLogicParserFrontend_InvalidConditionLog"));
                    throw new Exception(App.LoadString("BooleanLogicParserFrontend_InvalidConditionEx"));
                    
                }
            }
            // The Parser constructor already throws on syntax errors and unbalanced parentheses
            // before Parse runs.
            var p = new Parser(simplifiedAndComparated);
            bool result = p.Parse();
            return result;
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
