// Small working stand-in for the NModbus library (assembly NModbus), which no registry serves here.
// It carries only what DravaLix uses: the data store interfaces (IPointSource<T>, ISlaveDataStore), the
// factory (ModbusFactory.CreateSlaveNetwork(TcpListener), CreateSlave) and the TCP slave network
// (AddSlave, ListenAsync, Dispose). The network really serves Modbus TCP: MBAP framing, function codes
// 1, 2, 3, 4, 5, 6, 15 and 16 answered from the slave's data store, and exception responses for
// unknown functions, bad quantities/addresses and requests the data store refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NModbus
{
    /// <summary>A table of points (coils or registers) a slave reads from and writes to.</summary>
    public interface IPointSource<TPoint>
    {
        TPoint[] ReadPoints(ushort startAddress, ushort numberOfPoints);

        void WritePoints(ushort startAddress, TPoint[] points);
    }

    /// <summary>The four tables of a Modbus slave.</summary>
    public interface ISlaveDataStore
    {
        /// <summary>Coils (function codes 1, 5, 15).</summary>
        IPointSource<bool> CoilDiscretes { get; }

        /// <summary>Discrete inputs (function code 2).</summary>
        IPointSource<bool> CoilInputs { get; }

        /// <summary>Holding registers (function codes 3, 6, 16).</summary>
        IPointSource<ushort> HoldingRegisters { get; }

        /// <summary>Input registers (function code 4).</summary>
        IPointSource<ushort> InputRegisters { get; }
    }

    /// <summary>One slave (unit) on a network.</summary>
    public interface IModbusSlave
    {
        byte UnitId { get; }

        ISlaveDataStore DataStore { get; }
    }

    /// <summary>A network of slaves served over one transport.</summary>
    public interface IModbusSlaveNetwork : IDisposable
    {
        void AddSlave(IModbusSlave slave);

        /// <summary>Serves requests until the token is cancelled; the task then ends cancelled.</summary>
        Task ListenAsync(CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IModbusFactory
    {
        IModbusSlaveNetwork CreateSlaveNetwork(TcpListener tcpListener);

        IModbusSlave CreateSlave(byte unitId, ISlaveDataStore dataStore);
    }

    public class ModbusFactory : IModbusFactory
    {
        public IModbusSlaveNetwork CreateSlaveNetwork(TcpListener tcpListener)
        {
            if (tcpListener == null) throw new ArgumentNullException(nameof(tcpListener));
            return new ModbusTcpSlaveNetwork(tcpListener);
        }

        public IModbusSlave CreateSlave(byte unitId, ISlaveDataStore dataStore)
        {
            // A null data store is kept as it is here, so every request to this slave throws
            // inside ApplyRequest and gets exception code 4 (slave device failure); NModbus
            // instead gives CreateSlave's data store a null default and creates its own default
            // data store in that case.
            return new ModbusSlave(unitId, dataStore);
        }
    }

    internal class ModbusSlave : IModbusSlave
    {
        public ModbusSlave(byte unitId, ISlaveDataStore dataStore)
        {
            UnitId = unitId;
            DataStore = dataStore;
        }

        public byte UnitId { get; }

        public ISlaveDataStore DataStore { get; }
    }

    /// <summary>
    /// Modbus TCP slave network on a TcpListener. Each accepted connection is served by its own task;
    /// requests of all connections are applied one at a time. A request for a unit id that has no
    /// slave is ignored (no answer), as in the real library.
    /// </summary>
    internal class ModbusTcpSlaveNetwork : IModbusSlaveNetwork
    {
        private const byte ExceptionIllegalFunction = 1;
        private const byte ExceptionIllegalDataAddress = 2;
        private const byte ExceptionIllegalDataValue = 3;
        private const byte ExceptionSlaveDeviceFailure = 4;

        private readonly TcpListener listener;
        private readonly Dictionary<byte, IModbusSlave> slaves = new Dictionary<byte, IModbusSlave>();
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private readonly object requestLock = new object();
        private bool disposed;

        public ModbusTcpSlaveNetwork(TcpListener listener)
        {
            this.listener = listener;
        }

        public void AddSlave(IModbusSlave slave)
        {
            if (slave == null) throw new ArgumentNullException(nameof(slave));
            lock (slaves)
            {
                slaves[slave.UnitId] = slave;
            }
        }

        public Task ListenAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Run on the thread pool, so a caller that waits for this task on a thread with a
            // synchronisation context (the UI thread) cannot block its continuations.
            return Task.Run(() => Listen(cancellationToken), CancellationToken.None);
        }

        private async Task Listen(CancellationToken cancellationToken)
        {
            listener.Start();
            using (cancellationToken.Register(() => StopListener()))
            {
                try
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                        lock (connections)
                        {
                            if (disposed)
                            {
                                client.Close();
                                break;
                            }
                            connections.Add(client);
                        }
                        Task _ = Task.Run(() => ServeConnection(client));
                    }
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    // the listener was stopped by the cancellation
                }
                finally
                {
                    StopListener();
                    CloseConnections();
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
        }

        private void StopListener()
        {
            try
            {
                listener.Stop();
            }
            catch (Exception)
            {
                // already stopped
            }
        }

        private void CloseConnections()
        {
            TcpClient[] open;
            lock (connections)
            {
                open = connections.ToArray();
                connections.Clear();
            }
            foreach (TcpClient c in open)
            {
                try { c.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            lock (connections)
            {
                disposed = true;
            }
            StopListener();
            CloseConnections();
        }

        private void ServeConnection(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[7];
                while (true)
                {
                    // MBAP header: transaction id, protocol id (0), length (unit id + PDU), unit id
                    if (!ReadExactly(stream, header, 7)) break;
                    int protocolId = (header[2] << 8) | header[3];
                    int length = (header[4] << 8) | header[5];
                    if (length < 2 || length > 254) break; // not Modbus TCP: drop the connection
                    byte[] pdu = new byte[length - 1];
                    if (!ReadExactly(stream, pdu, pdu.Length)) break;
                    if (protocolId != 0) continue;

                    IModbusSlave slave;
                    lock (slaves)
                    {
                        slaves.TryGetValue(header[6], out slave);
                    }
                    if (slave == null) continue;

                    byte[] responsePdu;
                    lock (requestLock)
                    {
                        responsePdu = ApplyRequest(slave.DataStore, pdu);
                    }

                    byte[] response = new byte[7 + responsePdu.Length];
                    response[0] = header[0];
                    response[1] = header[1];
                    response[4] = (byte)((responsePdu.Length + 1) >> 8);
                    response[5] = (byte)(responsePdu.Length + 1);
                    response[6] = header[6];
                    Array.Copy(responsePdu, 0, response, 7, responsePdu.Length);
                    stream.Write(response, 0, response.Length);
                }
            }
            catch (Exception)
            {
                // connection closed or broken
            }
            finally
            {
                lock (connections)
                {
                    connections.Remove(client);
                }
                try { client.Close(); } catch (Exception) { }
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private static ushort Word(byte[] pdu, int offset)
        {
            return (ushort)((pdu[offset] << 8) | pdu[offset + 1]);
        }

        private static byte[] Error(byte function, byte code)
        {
            return new byte[] { (byte)(function | 0x80), code };
        }

        /// <summary>Answers one request PDU from the data store.</summary>
        internal static byte[] ApplyRequest(ISlaveDataStore store, byte[] pdu)
        {
            byte function = pdu[0];
            try
            {
                switch (function)
                {
                    case 1:
                    case 2:
                        {
                            if (pdu.Length != 5) return Error(function, ExceptionIllegalDataValue);
                            ushort start = Word(pdu, 1), count = Word(pdu, 3);
                            if (count < 1 || count > 2000) return Error(function, ExceptionIllegalDataValue);
                            if (start + count > 65536) return Error(function, ExceptionIllegalDataAddress);
                            IPointSource<bool> source = function == 1 ? store.CoilDiscretes : store.CoilInputs;
                            bool[] bits = source.ReadPoints(start, count);
                            int byteCount = (count + 7) / 8;
                            byte[] response = new byte[2 + byteCount];
                            response[0] = function;
                            response[1] = (byte)byteCount;
                            for (int i = 0; i < count && i < bits.Length; i++)
                            {
                                if (bits[i]) response[2 + i / 8] |= (byte)(1 << (i % 8));
                            }
                            return response;
                        }
                    case 3:
                    case 4:
                        {
                            if (pdu.Length != 5) return Error(function, ExceptionIllegalDataValue);
                            ushort start = Word(pdu, 1), count = Word(pdu, 3);
                            if (count < 1 || count > 125) return Error(function, ExceptionIllegalDataValue);
                            if (start + count > 65536) return Error(function, ExceptionIllegalDataAddress);
                            IPointSource<ushort> source = function == 3 ? store.HoldingRegisters : store.InputRegisters;
                            ushort[] registers = source.ReadPoints(start, count);
                            byte[] response = new byte[2 + 2 * count];
                            response[0] = function;
                            response[1] = (byte)(2 * count);
                            for (int i = 0; i < count && i < registers.Length; i++)
                            {
                                response[2 + 2 * i] = (byte)(registers[i] >> 8);
                                response[3 + 2 * i] = (byte)registers[i];
                            }
                            return response;
                        }
                    case 5:
                        {
                            if (pdu.Length != 5) return Error(function, ExceptionIllegalDataValue);
                            ushort address = Word(pdu, 1), value = Word(pdu, 3);
                            if (value != 0xFF00 && value != 0x0000) return Error(function, ExceptionIllegalDataValue);
                            store.CoilDiscretes.WritePoints(address, new bool[] { value == 0xFF00 });
                            return (byte[])pdu.Clone();
                        }
                    case 6:
                        {
                            if (pdu.Length != 5) return Error(function, ExceptionIllegalDataValue);
                            ushort address = Word(pdu, 1), value = Word(pdu, 3);
                            store.HoldingRegisters.WritePoints(address, new ushort[] { value });
                            return (byte[])pdu.Clone();
                        }
                    case 15:
                        {
                            if (pdu.Length < 6) return Error(function, ExceptionIllegalDataValue);
                            ushort start = Word(pdu, 1), count = Word(pdu, 3);
                            int byteCount = pdu[5];
                            if (count < 1 || count > 1968 || byteCount != (count + 7) / 8 || pdu.Length != 6 + byteCount)
                                return Error(function, ExceptionIllegalDataValue);
                            if (start + count > 65536) return Error(function, ExceptionIllegalDataAddress);
                            bool[] bits = new bool[count];
                            for (int i = 0; i < count; i++)
                            {
                                bits[i] = (pdu[6 + i / 8] & (1 << (i % 8))) != 0;
                            }
                            store.CoilDiscretes.WritePoints(start, bits);
                            return new byte[] { function, pdu[1], pdu[2], pdu[3], pdu[4] };
                        }
                    case 16:
                        {
                            if (pdu.Length < 6) return Error(function, ExceptionIllegalDataValue);
                            ushort start = Word(pdu, 1), count = Word(pdu, 3);
                            int byteCount = pdu[5];
                            if (count < 1 || count > 123 || byteCount != 2 * count || pdu.Length != 6 + byteCount)
                                return Error(function, ExceptionIllegalDataValue);
                            if (start + count > 65536) return Error(function, ExceptionIllegalDataAddress);
                            ushort[] registers = new ushort[count];
                            for (int i = 0; i < count; i++)
                            {
                                registers[i] = Word(pdu, 6 + 2 * i);
                            }
                            store.HoldingRegisters.WritePoints(start, registers);
                            return new byte[] { function, pdu[1], pdu[2], pdu[3], pdu[4] };
                        }
                    default:
                        // Any other function code, including 23 (read/write multiple registers),
                        // gets an illegal-function exception response here, whereas the NModbus
                        // factory also registers a built-in handler for function 23.
                        return Error(function, ExceptionIllegalFunction);
                }
            }
            catch (NotSupportedException)
            {
                // the data store refuses this kind of access
                return Error(function, ExceptionIllegalFunction);
            }
            catch (ArgumentException)
            {
                return Error(function, ExceptionIllegalDataAddress);
            }
            catch (Exception)
            {
                return Error(function, ExceptionSlaveDeviceFailure);
            }
        }
    }
}
