/*
 * Acts as the Modbus client against the server under test. It frames a request PDU for unit 1
 * either as Modbus TCP, with an MBAP header, or as RTU, with a unit byte and CRC-16. It writes the
 * frame to a TCP stream or a serial port's stream, then reads until the reply length is known and
 * reached. ReadHolding and WriteHolding wrap function codes 3 and 6 and throw on any other reply
 * function code. Each call waits for its reply on the one shared stream before returning.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace zenrelin.ModbusSimulator.Tests
{
    /// <summary>Minimal Modbus TCP / RTU-over-TCP client used by the tests.</summary>
    internal sealed class ModbusClient : IDisposable
    {
        private readonly IDisposable _link;
        private readonly Stream _s;
        private readonly bool _rtu;
        private ushort _tid;

        public ModbusClient(int port, bool rtu = false)
        {
            var tcp = new TcpClient("127.0.0.1", port);
            _link = tcp;
            _s = tcp.GetStream();
            _s.ReadTimeout = 3000;
            _rtu = rtu;
        }

        /// <summary>Serial RTU client on the given port (e.g. one end of a pseudo-terminal pair).</summary>
        public ModbusClient(string serialPort)
        {
            var sp = new SerialPort(serialPort, 9600) { ReadTimeout = 3000 };
            sp.Open();
            _link = sp;
            _s = sp.BaseStream;
            _rtu = true;
        }

        /// <summary>Sends one PDU to unit 1 and returns the reply PDU (function code first).</summary>
        public byte[] Request(params byte[] pdu)
        {
            byte[] frame;
            if (_rtu)
            {
                // The RTU frame is unit 1, the PDU, then the CRC with its low byte first. A 5-byte
                // read PDU therefore becomes an 8-byte frame.
                frame = new byte[pdu.Length + 3];
                frame[0] = 1;
                Array.Copy(pdu, 0, frame, 1, pdu.Length);
                ushort crc = Crc(frame, pdu.Length + 1);
                frame[pdu.Length + 1] = (byte)crc;
                frame[pdu.Length + 2] = (byte)(crc >> 8);
            }
            else
            {
                _tid++;
                // MBAP header: transaction id big-endian, protocol id left 0 in bytes 2 and 3, a
                // length counting the unit byte plus the PDU, then unit 1.
                frame = new byte[pdu.Length + 7];
                frame[0] = (byte)(_tid >> 8); frame[1] = (byte)_tid;
                frame[4] = (byte)((pdu.Length + 1) >> 8); frame[5] = (byte)(pdu.Length + 1);
                frame[6] = 1;
                Array.Copy(pdu, 0, frame, 7, pdu.Length);
            }
            _s.Write(frame, 0, frame.Length);
            var buf = new byte[512];
            int n = 0;
            DateTime end = DateTime.Now.AddSeconds(3);
            while (DateTime.Now < end)
            {
                n += _s.Read(buf, n, buf.Length - n);
                // The reply length is known only once enough bytes have arrived. TCP needs the 6
                // header bytes, whose length field counts everything after them. RtuLength returns
                // -1 until 3 bytes are in.
                int len = _rtu ? RtuLength(buf, n) : (n >= 6 ? 6 + (buf[4] << 8 | buf[5]) : -1);
                if (len > 0 && n >= len)
                {
                    if (_rtu)
                    {
                        ushort crc = Crc(buf, len - 2);
                        if (buf[len - 2] != (byte)crc || buf[len - 1] != (byte)(crc >> 8)) throw new Exception("bad CRC");
                        var r = new byte[len - 3]; Array.Copy(buf, 1, r, 0, r.Length); return r;
                    }
                    // Both branches strip the framing: RTU drops the unit byte and the CRC, and
                    // TCP drops the 7-byte header.
                    var p = new byte[len - 7]; Array.Copy(buf, 7, p, 0, p.Length); return p;
                }
            }
            throw new TimeoutException();
        }

        private static int RtuLength(byte[] b, int n)
        {
            if (n < 3) return -1;
            // An exception reply is unit, function, code and CRC, 5 bytes in all. Function codes
            // up to 4 carry a byte count, so one register read back is 5 + 2 = 7 bytes. Any other
            // function is taken as an 8-byte echo, which is the shape of FC5 and FC6 replies.
            if ((b[1] & 0x80) != 0) return 5;
            if (b[1] <= 4) return 5 + b[2];
            return 8;
        }

        public static ushort Crc(byte[] data, int count)
        {
            // Modbus CRC-16: start at 0xFFFF and shift right with the reflected polynomial 0xA001.
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public ushort[] ReadHolding(int addr, int count)
        {
            byte[] r = Request(3, (byte)(addr >> 8), (byte)addr, (byte)(count >> 8), (byte)count);
            if (r[0] != 3) throw new Exception("exception " + r[1]);
            var v = new ushort[count];
            // r[1] is the byte count, and each register follows with its high byte first.
            for (int i = 0; i < count; i++) v[i] = (ushort)(r[2 + 2 * i] << 8 | r[3 + 2 * i]);
            return v;
        }

        public void WriteHolding(int addr, ushort value)
        {
            byte[] r = Request(6, (byte)(addr >> 8), (byte)addr, (byte)(value >> 8), (byte)value);
            if (r[0] != 6) throw new Exception("exception " + r[1]);
        }

        public void Dispose() { _link.Dispose(); }
    }
}
