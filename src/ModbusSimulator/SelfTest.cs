/*
 * Carries the simulator self-test traffic: a probe opens a Modbus TCP connection and, optionally,
 * a second TCP connection for raw RTU frames, and results are kept as named pass/fail items.
 * Connect must run before Execute or RtuRoundtrip, since both write to the streams it opens.
 * Execute wraps a function code and its parameters in an MBAP header, reads back a length-prefixed
 * reply and splits it into an MbResponse. BuildRtuFrame prepares frames that RtuRoundtrip sends,
 * collecting the reply until the connection goes quiet. Dispose closes both connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>自检单项。</summary>
    public sealed class SelfTestItem
    {
        public string Name { get; set; }
        public bool Passed { get; set; }
        public string Detail { get; set; }
        public SelfTestItem(string name, bool passed, string detail) { Name = name; Passed = passed; Detail = detail; }
    }

    /// <summary>最小 Modbus 响应。</summary>
    internal sealed class MbResponse
    {
        public ushort TxId;
        public byte UnitId;
        public byte Func;
        public byte[] Data;
        public byte[] Raw;
        /// <summary>
        /// The high bit of the function code marks an exception reply, for example 0x83 for a
        /// failed function 3.
        /// </summary>
        public bool IsException { get { return (Func & 0x80) != 0; } }
        public byte ExceptionCode { get { return Data.Length > 0 ? Data[0] : (byte)0; } }
        /// <summary>
        /// Gives the exception code for exception replies and 0 for successful ones.
        /// </summary>
        public ushort EndCode { get { return IsException ? ExceptionCode : (ushort)0; } }
        public bool IsSuccess { get { return !IsException; } }
        public MbResponse() { Data = new byte[0]; Raw = new byte[0]; }
    }

    /// <summary>自检用 Modbus TCP 探针客户端。</summary>
    internal sealed class MbClientProbe : IDisposable
    {
        private TcpClient _tcp;
        private NetworkStream _tcpStream;
        private TcpClient _rtu;
        private NetworkStream _rtuStream;
        /// <summary>
        /// Transaction counter shared by all Execute calls on this probe, so the first request gets
        /// id 1.
        /// </summary>
        private ushort _tx;

        public ushort LastTxId { get; private set; }
        public byte ServerNodeFromHandshake { get { return 1; } }

        public void Connect(string host, int tcpPort, int rtuTcpPort)
        {
            _tcp = new TcpClient();
            _tcp.ReceiveTimeout = 2000; _tcp.SendTimeout = 2000; _tcp.NoDelay = true;
            _tcp.Connect(host, tcpPort);
            _tcpStream = _tcp.GetStream();
            if (rtuTcpPort > 0)
            {
                _rtu = new TcpClient();
                // The short receive timeout is what ends RtuRoundtrip's read loop, because RTU
                // replies carry no length field.
                _rtu.ReceiveTimeout = 250; _rtu.SendTimeout = 2000; _rtu.NoDelay = true;
                _rtu.Connect(host, rtuTcpPort);
                _rtuStream = _rtu.GetStream();
            }
        }

        public bool HasRtu { get { return _rtuStream != null; } }

        public MbResponse Execute(byte func, params byte[] param)
        {
            // Incrementing past 65535 wraps to 0.
            ushort tx = unchecked(++_tx); LastTxId = tx;
            byte[] pdu = new byte[1 + (param == null ? 0 : param.Length)];
            pdu[0] = func;
            if (param != null) Array.Copy(param, 0, pdu, 1, param.Length);
            byte[] f = new byte[MbProtocol.MbapHeaderLength + pdu.Length];
            f[0] = (byte)(tx >> 8); f[1] = (byte)(tx & 0xFF);
            f[2] = 0; f[3] = 0;
            // The MBAP length counts the unit id plus the PDU: function 3 with four parameter
            // bytes gives a 5-byte PDU, a length of 6 and a 12-byte frame.
            int len = pdu.Length + 1;
            f[4] = (byte)(len >> 8); f[5] = (byte)(len & 0xFF);
            // The unit id is always 1, the same value that ServerNodeFromHandshake returns.
            f[6] = 1;
            Array.Copy(pdu, 0, f, MbProtocol.MbapHeaderLength, pdu.Length);
            _tcpStream.Write(f, 0, f.Length);
            _tcpStream.Flush();
            byte[] head = ReadFull(_tcpStream, MbProtocol.MbapHeaderLength);
            if (head == null) throw new Exception("读 MBAP 头失败。");
            // Subtracting one removes the unit id already read with the header, which leaves the
            // size of the PDU.
            int rlen = ((head[4] << 8) | head[5]) - 1;
            if (rlen < 1 || rlen > 300) throw new Exception("响应长度异常: " + rlen);
            byte[] pb = ReadFull(_tcpStream, rlen);
            if (pb == null) throw new Exception("读响应 PDU 失败。");
            MbResponse r = new MbResponse();
            r.TxId = (ushort)((head[0] << 8) | head[1]);
            r.UnitId = head[6];
            r.Func = pb[0];
            r.Data = new byte[pb.Length - 1];
            Array.Copy(pb, 1, r.Data, 0, r.Data.Length);
            r.Raw = new byte[MbProtocol.MbapHeaderLength + pb.Length];
            Array.Copy(head, 0, r.Raw, 0, MbProtocol.MbapHeaderLength);
            Array.Copy(pb, 0, r.Raw, MbProtocol.MbapHeaderLength, pb.Length);
            return r;
        }

        /// <summary>RTU 帧：站号 + 功能码 + 数据 + CRC16。</summary>
        public static byte[] BuildRtuFrame(byte slave, byte func, params byte[] param)
        {
            int pduLen = 1 + (param == null ? 0 : param.Length);
            // Leaves two bytes after the slave, function and parameter bytes; pduLen + 1 is the
            // count of bytes ahead of them, and it is passed to MbCrc16.Append.
            byte[] f = new byte[pduLen + 3];
            f[0] = slave;
            f[1] = func;
            if (param != null) Array.Copy(param, 0, f, 2, param.Length);
            MbCrc16.Append(f, pduLen + 1);
            return f;
        }

        /// <summary>发送 RTU 帧并收集响应 RTU 帧（无帧长度信息，靠短超时收定）。</summary>
        public byte[] RtuRoundtrip(byte[] frame)
        {
            if (_rtuStream == null) throw new Exception("RTU 固定回送端口未连接。");
            _rtuStream.Write(frame, 0, frame.Length);
            _rtuStream.Flush();
            List<byte> acc = new List<byte>();
            byte[] buf = new byte[256];
            // Reading stops on a timeout or socket error, at end of stream, or once at least 256
            // bytes have arrived; a single read can push the total past 256.
            do
            {
                int n;
                try { n = _rtuStream.Read(buf, 0, buf.Length); }
                catch (System.IO.IOException) { break; }
                catch (System.Net.Sockets.SocketException) { break; }
                if (n <= 0) break;
                for (int i = 0; i < n; i++) acc.Add(buf[i]);
            } while (acc.Count < 256);
            // Null means nothing arrived before the first timeout.
            return acc.Count > 0 ? acc.ToArray() : null;
        }

        private static byte[] ReadFull(NetworkStream stream, int count)
        {
            byte[] buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = stream.Read(buf, got, count - got);
                // A zero-byte read means the peer closed before count bytes arrived, and Execute
                // turns this null into an exception.
                if (n <= 0) return null;
                got += n;
            }
            return buf;
        }

        public void Dispose()
        {
            // Each close is guarded on its own so that one failure does not skip the rest, and
            // fields left null by a partial or RTU-less Connect are passed over.
            try { if (_tcpStream != null) _tcpStream.Close(); } catch { }
            try { if (_tcp != null) _tcp.Close(); } catch { }
            try { if (_rtuStream != null) _rtuStream.Close(); } catch { }
            try { if (_rtu != null) _rtu.Close(); } catch { }
        }
    }
}
