/*
 * Declares a plain message record holding an integer id, a length, a byte payload, a long time
 * value and one extra byte.
 */
using System;
using Hardware;
using System.Collections.Concurrent;
using log4net;

namespace Hardware
{
    public struct Msg
    {
        public int id;
        public Int32 length;
        public byte[] data;
        public long time;
        public byte test;
    }

}
