/*
 * Draws approximately normal random numbers by summing uniform samples from one shared Random
 * instance.
 */
using log4net;
using System;
using System.Reflection;

namespace Navigation
{
        internal class Sampler
        {
                public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                public static readonly Random Random = new Random();
                const int c_AggregationCount = 12;

                internal static double GetRandomInRange(double b)
                {
                        return Random.NextDouble() * 2.0 * b - b;
                }


                /// <summary>
                /// Each uniform term on [-b, b) has variance b²/3, so twelve of them sum to 4b²,
                /// and halving gives b², the requested variance; a variance of 0.04 gives b = 0.2.
                /// </summary>
                public static double Sample(double variance)
                {

                        var b = Math.Sqrt(variance);

                        double retVal = 0.0;
                        for (int i = 0; i < c_AggregationCount; i++)
                        {
                                retVal += GetRandomInRange(b);
                        }
                        return 0.5 * retVal;
                }

        }
}
