/*
 * Turns tokenizer output into purely boolean tokens in two passes that share enumerator state.
 * ReplaceVariable walks the original tokens and swaps each VariableToken for a True or False token
 * (for the din and gsig prefixes) or for a NumberToken read through the base-class getters. It
 * keeps its result in _repTokens. SolveComparations then reads _repTokens with a three-token
 * sliding window. It replaces each number–comparator–number triple with True or False and copies
 * every other token. Because _repTokens is used up by SolveComparations, ReplaceVariable has to
 * run again before each SolveComparations call.
 */
using DravaLix;
using DataTypes;
using Programs;
using System;
using System.Collections.Generic;
using System.Xml;

namespace BooleanLogicParser
{
    /// <summary>
    /// Memory and the variable getters used below are inherited from Command.
    /// </summary>
    public class Evaluator : Command
    {
        /// <summary>
        /// The loops in this class stop when Current is null, so they depend on the enumerator
        /// yielding null past the last token.
        /// </summary>
        private readonly IEnumerator<Token> _origTokens;
        private IEnumerator<Token> _repTokens;
        private IEnumerator<Token> _evalTokens;

        public Evaluator(IEnumerable<Token> tokens)
        {
            _origTokens = tokens.GetEnumerator();
            // Positions the enumerator on the first token.
            _origTokens.MoveNext();
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            return false;
        }

        /// <summary>
        /// Sucht alle Variablen im Boolean-Ausdruck und ersetzt sie durch die entsprechenden Werte
        /// Es gibt folgende Variablen: 
        /// 1. Digital-In-Variablen:   z.B. din1
        /// 2. Globale Signale:        z.B. gsig1
        /// 
        /// Sonst wird die Variable als Zahlenvariable behandelt. Enthaelt der Name einen Punkt, wird der Teil davor als
        /// Positionsname und der Teil danach als Positionselement interpretiert.
        /// </summary>
        /// <param name="memory">ein kopie des aktuellen Programmspeichers</param>
        /// <param name="digitalIn">ein Array mit den aktuellen Digitaleingängen</param>
        /// <param name="globalSignals">ein Array mit den aktuellen globalen Signalen</param>
        /// <param name="simulate">nur Pruefung: unbekannte Variablen und Kanaele ergeben 0 bzw. false</param>
        /// <returns>die modifizierten Tokens, is an IEnumerable</returns>
        public IEnumerable<Token> ReplaceVariable(ProgramMemory memory, bool[] digitalIn, bool[] globalSignals, RobotState rs, bool simulate = false)
        {
            // The variable getters read Memory; the memory handed in serves when none is set.
            if (Memory == null) Memory = memory;
            List<Token> replaced = new List<Token>();
            // Restarting at the first token on every call lets the same expression be re-evaluated
            // with new input values.
            _origTokens.Reset();
            _origTokens.MoveNext();
            while (_origTokens.Current != null)
            {
                if (_origTokens.Current is VariableToken)
                {
                    #region VariableToken
                    string varName = _origTokens.Current.varName;
                    // Example: "din3" becomes "3", so digitalIn[2] is read. int.Parse sits outside
                    // the try block, so a non-numeric suffix throws even when simulate is set.
                    if (varName.StartsWith("din"))
                    {
                        varName = varName.Substring(3);
                        int dinNr = int.Parse(varName);
                        // Only in simulate mode does an out-of-range channel give false. Otherwise
                        // din0, or a number above the array length, throws an index exception. For
                        // example, with 8 inputs "din9" is false in simulate mode and throws
                        // otherwise.
                        if (simulate && (dinNr < 1 || dinNr > digitalIn.Length))
                        {
                            replaced.Add(new FalseToken());
                        }
                        else if (digitalIn[dinNr - 1])
                        {
                            replaced.Add(new TrueToken());
                        }
                        else
                        {
                            replaced.Add(new FalseToken());
                        }
                    }
                    else if(varName.StartsWith("gsig"))
                    {
                        // Example: "gsig12" becomes "12", so globalSignals[11] is read. The same
                        // range rules as din apply.
                        varName = varName.Substring(4);
                        int gsigNr = int.Parse(varName);
                        if (simulate && (gsigNr < 1 || gsigNr > globalSignals.Length))
                        {
                            replaced.Add(new FalseToken());
                        }
                        else if (globalSignals[gsigNr - 1])
                        {
                            replaced.Add(new TrueToken());
                        }
                        else
                        {
                            replaced.Add(new FalseToken());
                        }
                    }
                    else
                    {
                        NumberToken n = new NumberToken();
                        // "P1.x" calls GetVariablePositionElement("P1", "x"). With more than one
                        // dot, only the first two parts are used.
                        string[] split = varName.Split(new char[] { '.' });
                        try
                        {
                            if (split.Length == 1)
                            {
                                // The value is narrowed to float, the type later compared in
                                // SolveComparations.
                                n.numberValue = (float)GetVariableNumberValue(varName);
                            }
                            else
                            {
                                n.numberValue = GetVariablePositionElement(split[0], split[1]);
                            }
                        }
                        catch (Exception)
                        {
                            // When only checking the expression, variables that do not exist yet
                            // stand for 0.
                            if (!simulate) throw;
                            n.numberValue = 0;
                        }
                        replaced.Add(n);
                    }
                    #endregion
                    
                }
                else
                {
                    // Non-variable tokens are passed through as the same instances.
                    replaced.Add(_origTokens.Current);
                } 
                _origTokens.MoveNext();
            }
            // A fresh list enumerator starts before the first element. That is why
            // SolveComparations begins with MoveNext.
            _repTokens = replaced.GetEnumerator();
            return replaced;
        }

        /// <summary>
        /// Wertet Vergleichsoperationen aus und tauscht den gesamten Vergleich zu True bzw. False aus
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Token> SolveComparations()
        {
            // Lists of zero, one or two tokens cannot contain a comparison and are returned as
            // they are.
            List<Token> evaluated = new List<Token>();
            _repTokens.MoveNext();
            if (_repTokens.Current == null)
            {
                return evaluated;
            }
            Token token0, token1, token2;
            token1 = _repTokens.Current;
            _repTokens.MoveNext();
            if (_repTokens.Current == null)
            {
                evaluated.Add(token1);
                _evalTokens = evaluated.GetEnumerator();
                return evaluated;
            }
            token2 = _repTokens.Current;
            _repTokens.MoveNext();
            if(_repTokens.Current == null)
            {
                evaluated.Add(token1);
                evaluated.Add(token2);
                _evalTokens = evaluated.GetEnumerator();
                return evaluated;
            }
            // The window token0, token1, token2 moves one token per iteration. Trace [N5, =, N5,
            // &, True]: first window N5 = N5 gives True, then the window refills with & and True,
            // and the input ends, so the result is [True, &, True].
            token0 = token1;
            bool foundComparation = false;
            while (_repTokens.Current != null)
            {
                token0 = token1;
                token1 = token2;
                token2 = _repTokens.Current;
                foundComparation = false;

                // Only directly adjacent triples are folded. In "( x ) > 3" no window ever
                // matches, so the comparator stays and the frontend rejects it.
                if (token0 is NumberToken && token1 is ComparatorToken && token2 is NumberToken)
                {
                    foundComparation = true;
                    // The test is chosen by comparator subclass, and the float values are compared
                    // exactly.
                    if(token1 is EqualToken)
                    {
                        if (token0.numberValue == token2.numberValue)
                        {
                            evaluated.Add(new TrueToken());
                        }
                        else
                        {
                            evaluated.Add(new FalseToken());
                        }
                    }
                    else if(token1 is BiggerToken)
                    {
                        if (token0.numberValue > token2.numberValue)
                        {
                            evaluated.Add(new TrueToken());
                        }
                        else
                        {
                            evaluated.Add(new FalseToken());
                        }
                    }
                    else if (token1 is BiggerEqualToken)
                    {
                        if (token0.numberValue >= token2.numberValue)
                        {
                            evaluated.Add(new TrueToken());
                        }
                        else
                        {
                            evaluated.Add(new FalseToken());
                        }
                    }
                    else if (token1 is SmallerToken)
                    {
                        if (token0.numberValue < token2.numberValue)
                        {
                            evaluated.Add(new TrueToken());
                        }
                        else
                        {
                            evaluated.Add(new FalseToken());
                        }
                    }
                    else if (token1 is SmallerEqualToken)
                    {
                        if (token0.numberValue <= token2.numberValue)
                        {
                            evaluated.Add(new TrueToken());
                        }
                        else
                        {
                            evaluated.Add(new FalseToken());
                        }
                    }
                    else if (token1 is NotEqualToken)
                    {
                        if (token0.numberValue != token2.numberValue)
                        {
                            evaluated.Add(new TrueToken());
                        }
                        else
                        {
                            evaluated.Add(new FalseToken());
                        }
                    }
                    // All three tokens of the comparison are consumed, so the window is refilled
                    // from scratch. A tail of one or two tokens is copied unchanged and returned.
                    _repTokens.MoveNext();
                    if(_repTokens.Current == null)
                    {
                        return evaluated;
                    }
                    token1 = _repTokens.Current;
                    _repTokens.MoveNext();
                    if (_repTokens.Current == null)
                    {
                        evaluated.Add(token1);
                        _evalTokens = evaluated.GetEnumerator();
                        return evaluated;
                    }
                    token2 = _repTokens.Current;
                    _repTokens.MoveNext();
                    if (_repTokens.Current == null)
                    {
                        evaluated.Add(token1);
                        evaluated.Add(token2);
                        _evalTokens = evaluated.GetEnumerator();
                        return evaluated;
                    }
                }
                else
                {
                    // No comparison starts at token0, so it is emitted and the window moves on by
                    // one token.
                    evaluated.Add(token0);
                    _repTokens.MoveNext();
                }
            }
            // The last two window tokens are never emitted as token0, so they are flushed here.
            if (!foundComparation)
            {
                evaluated.Add(token1);
                evaluated.Add(token2);
            }
            _evalTokens = evaluated.GetEnumerator();
            return evaluated;
        }
    }
}
