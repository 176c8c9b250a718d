/*
 * Runs a simulated Modbus slave that serves requests from a PlcMemory instance over up to three
 * channels chosen by LinkMode: Modbus TCP on the given port, RTU framing over TCP on the next
 * port, and a serial line. Start opens the enabled channels and gives each listener an accept
 * thread that starts one background thread per connection, while the serial line gets a single
 * reader thread. Modbus TCP requests are answered here through MbProtocolEngine.Handle, and RTU
 * frames are split on gaps of silence and passed to HandleRtuFrame or HandleSerialFrame. All
 * threads share the volatile _running flag, the client lists guarded by _clientsLock, Stats and
 * the packet counter, and Stop clears the flag before it closes sockets and the port so that
 * blocked loops exit.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace zenrelin.MbCore
{
    public sealed partial class MbDeviceServer : IDisposable
    {
        /// <summary>
        /// Either created and configured here or supplied by the caller so several servers can
        /// answer from the same memory.
        /// </summary>
        private readonly PlcMemory _memory;
        /// <summary>
        /// Replaced by the shared-memory constructor so that its type matches the memory's PlcType.
        /// </summary>
        private readonly MbCpuState _cpu = new MbCpuState(SimPlcType.S7_200Smart);
        /// <summary>
        /// Guards both _tcpClients and _clientInfos, which are always changed together under this
        /// lock.
        /// </summary>
        private readonly object _clientsLock = new object();
        /// <summary>
        /// Holds sockets from both TCP channels so DisconnectAll can close them; the serial line
        /// has no entry here.
        /// </summary>
        private readonly List<TcpClient> _tcpClients = new List<TcpClient>();
        /// <summary>
        /// Holds display records for every channel, including the single serial entry, so
        /// ClientCount also counts the serial line.
        /// </summary>
        private readonly List<MbClientInfo> _clientInfos = new List<MbClientInfo>();
        private TcpListener _tcpListener;
        private TcpListener _rtuListener;
        private Thread _tcpAcceptThread;
        private Thread _rtuAcceptThread;
        private Thread _serialThread;
        private SerialPort _serial;
        /// <summary>
        /// Volatile because every accept, client and serial thread reads it to decide when to exit.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Incremented with Interlocked because packet records are made on many client threads at
        /// once.
        /// </summary>
        private long _packetIndex;
        /// <summary>
        /// Only changed under _clientsLock, so client ids are unique and start at 1.
        /// </summary>
        private int _nextClientId;
        private SimPlcType _plcType = SimPlcType.S7_200Smart;

        private bool _disposed;
        public byte ServerNode { get; set; } = 1;
        /// <summary>
        /// Alias of ServerNode; request matching and responses use this value.
        /// </summary>
        public byte SlaveId { get { return ServerNode; } set { ServerNode = value; } }
        public bool Verbose { get; set; } = true;
        public MbLinkMode LinkMode { get; set; } = MbLinkMode.All;
        /// <summary>
        /// Alias of PlcType.
        /// </summary>
        public SimPlcType CpuType { get { return PlcType; } set { PlcType = value; } }
        public SimPlcType PlcType
        {
            get { return _plcType; }
            // Changing the type while running restarts the CPU state from the original StartedAt
            // instead of from now.
            set
            {
                _plcType = value;
                _cpu.ChangeType(value);
                if (_running) _cpu.StartAt(StartedAt);
            }
        }
        /// <summary>
        /// Only set when the Modbus TCP channel is enabled, so it keeps its old value otherwise.
        /// </summary>
        public int Port { get; private set; }
        public int RtuTcpPort { get; private set; }
        /// <summary>
        /// Always 0.
        /// </summary>
        public int UdpPort { get { return 0; } }
        public string SerialPortName { get; set; } = "COM3";
        public int BaudRate { get; set; } = 9600;
        public Parity SerialParity { get; set; } = Parity.None;
        public int DataBits { get; set; } = 8;
        public StopBits SerialStopBits { get; set; } = StopBits.One;
        public bool IsRunning { get { return _running; } }
        public DateTime StartedAt { get; private set; }
        public MbServerStats Stats { get; private set; } = new MbServerStats();
        public MbCpuState Cpu { get { return _cpu; } }
        public PlcMemory Memory { get { return _memory; } }
        public int ClientCount { get { lock (_clientsLock) { return _clientInfos.Count; } } }

        public event Action<string> Log;
        public event Action<MbPacketRecord> PacketRecorded;
        public event Action ClientsChanged;

        public MbDeviceServer()
        {
            _memory = new PlcMemory();
            _memory.Configure(_plcType);
        }


        /// <summary>
        /// Takes its CPU type from the shared memory and does not call Configure, because that
        /// memory is expected to be set up already.
        /// </summary>
        public MbDeviceServer(PlcMemory sharedMemory)
        {
            _memory = sharedMemory ?? throw new ArgumentNullException(nameof(sharedMemory));
            _plcType = sharedMemory.PlcType;
            _cpu = new MbCpuState(sharedMemory.PlcType);
        }


        /// <summary>
        /// Each channel is enabled either by MbLinkMode.All or by its own single mode.
        /// </summary>
        private bool TcpEnabled
        {
            get
            {
                return LinkMode == MbLinkMode.All
                    || LinkMode == MbLinkMode.ModbusTcpOnly;
            }
        }

        private bool RtuTcpEnabled
        {
            get
            {
                return LinkMode == MbLinkMode.All
                    || LinkMode == MbLinkMode.ModbusRtuOnly;
            }
        }

        private bool SerialEnabled
        {
            get
            {
                return LinkMode == MbLinkMode.All
                    || LinkMode == MbLinkMode.SerialOnly;
            }
        }

        /// <summary>
        /// Returns true if at least one channel opened; any exception closes what was already
        /// opened through Stop and returns false.
        /// </summary>
        public bool Start(int port)
        {
            // A running server is stopped first, so calling Start twice rebinds every channel.
            if (_running) Stop();
            // Set before any thread starts, otherwise the new loops would see false and exit at
            // once.
            _running = true;
            bool any = false;
            try
            {
                if (TcpEnabled)
                {
                    Port = port;
                    _tcpListener = new TcpListener(IPAddress.Any, port);
                    _tcpListener.Start();
                    _tcpAcceptThread = new Thread(TcpAcceptLoop) { IsBackground = true, Name = "MbTcpAccept" };
                    _tcpAcceptThread.Start();
                    any = true;
                    RaiseLog("Modbus TCP 监听 " + port);
                }
                if (RtuTcpEnabled)
                {
                    // The RTU-over-TCP port is always one above the TCP port, e.g. Start(502)
                    // listens on 502 and 503.
                    RtuTcpPort = port + 1;
                    _rtuListener = new TcpListener(IPAddress.Any, RtuTcpPort);
                    _rtuListener.Start();
                    _rtuAcceptThread = new Thread(RtuAcceptLoop) { IsBackground = true, Name = "MbRtuAccept" };
                    _rtuAcceptThread.Start();
                    any = true;
                    RaiseLog("Modbus RTU over TCP 监听 " + RtuTcpPort);
                }
                if (SerialEnabled)
                {
                    _serial = new SerialPort(SerialPortName, BaudRate, SerialParity, DataBits, SerialStopBits);
                    _serial.Open();
                    _serialThread = new Thread(SerialLoop) { IsBackground = true, Name = "MbSerial" };
                    _serialThread.Start();
                    any = true;
                    // Registers a fixed display entry for the serial line, since it has no
                    // connection to accept.
                    EnsureSerialClient("PC-COM");
                    RaiseLog("Modbus 串口 打开 " + SerialPortName + " " + BaudRate);
                }
                if (!any) { _running = false; RaiseLog("没有启用任何通道"); return false; }
                // Stats, StartedAt and the CPU clock are reset only after every enabled channel
                // has opened.
                Stats = new MbServerStats();
                StartedAt = DateTime.Now;
                _cpu.StartAt(StartedAt);
                return true;
            }
            catch (Exception ex) { RaiseLog("启动失败：" + ex.Message); Stop(); return false; }
        }

        /// <summary>
        /// Clearing _running first lets loops that wake from the failed read or accept below see
        /// that they should exit rather than carry on.
        /// </summary>
        public void Stop()
        {
            _running = false;
            // Stopping a listener makes a blocked AcceptTcpClient throw, which lets its accept
            // loop reach the _running check.
            try { if (_tcpListener != null) _tcpListener.Stop(); } catch { }
            try { if (_rtuListener != null) _rtuListener.Stop(); } catch { }
            try { if (_serial != null && _serial.IsOpen) _serial.Close(); } catch { }
            DisconnectAll();
            RaiseLog("通道已停止");
        }

        /// <summary>
        /// Repeated calls return at once; the short sleep after Stop gives worker threads a moment
        /// to notice the shutdown before the object counts as disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            Stop();
            Thread.Sleep(80);
            _disposed = true;
        }

        public void ResetStats()
        {
            // Replaces the counter object instead of zeroing it, and also clears any CPU scan
            // fault.
            Stats = new MbServerStats();
            _cpu.ClearScanFault();
            RaiseLog("统计已清零");
        }

        public MbClientInfo[] GetClients()
        {
            lock (_clientsLock) return _clientInfos.ToArray();
        }

        /// <summary>
        /// Copies the sockets under the lock but closes them outside it; each client thread's read
        /// then fails and its finally block calls RemoveClient, which finds nothing left to remove.
        /// </summary>
        public void DisconnectAll()
        {
            List<TcpClient> list;
            lock (_clientsLock)
            {
                list = new List<TcpClient>(_tcpClients);
                _tcpClients.Clear();
                // Also removes the serial entry, so it stays gone until EnsureSerialClient runs
                // again on the next Start.
                _clientInfos.Clear();
            }
            foreach (TcpClient c in list) { try { c.Close(); } catch { } }
            RaiseClientsChanged();
        }

        /// <summary>
        /// Accepts Modbus TCP connections until Stop; each socket is registered before its display
        /// entry, then served on its own background thread.
        /// </summary>
        private void TcpAcceptLoop()
        {
            while (_running)
            {
                TcpClient client = null;
                MbClientInfo info = null;
                try
                {
                    client = _tcpListener.AcceptTcpClient();
                    lock (_clientsLock) _tcpClients.Add(client);
                    string remote = client.Client.RemoteEndPoint != null ? client.Client.RemoteEndPoint.ToString() : "?";
                    info = AddClient(remote, "TCP");
                    RaiseLog("连接 " + remote);
                    Thread t = new Thread(delegate () { TcpClientLoop(client, info); });
                    t.IsBackground = true; t.Name = "MbTcpClient-" + info.Id; t.Start();
                }
                catch (ObjectDisposedException) { }
                catch (SocketException se)
                {
                    Stats.SocketErrors++;
                    RaiseLog("接受连接失败：" + se.Message);
                }
                catch (Exception ex)
                {
                    Stats.OtherErrors++;
                    RaiseLog("接受连接失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// The 3-second receive timeout makes a read throw when a client sends nothing for that
        /// long, so idle connections are counted as errors and closed.
        /// </summary>
        private void TcpClientLoop(TcpClient client, MbClientInfo info)
        {
            client.NoDelay = true;
            client.ReceiveTimeout = 3000;
            client.SendTimeout = 3000;
            NetworkStream stream = null;
            try
            {
                stream = client.GetStream();
                while (_running && client.Connected)
                {
                    // Reads the 7-byte MBAP header: transaction id, protocol id, a 2-byte length,
                    // and the unit id.
                    byte[] header = ReadFull(stream, 7);
                    if (header == null) break;
                    // The length counts the unit id plus the PDU, so length - 1 more bytes follow;
                    // e.g. length 6 reads 5 more bytes, making a 12-byte request of 6 + length
                    // bytes.
                    int length = (header[4] << 8) | header[5];
                    if (length < 2 || length > 260) { RaiseLog("长度非法 " + length); break; }
                    byte[] rest = ReadFull(stream, length - 1);
                    if (rest == null) break;
                    // Rebuilds the whole frame so it can be parsed and logged as one block.
                    byte[] request = new byte[6 + length];
                    Buffer.BlockCopy(header, 0, request, 0, 7);
                    Buffer.BlockCopy(rest, 0, request, 7, length - 1);
                    MbRequestInfo check;
                    bool matched = MbPduCodec.TryParseResponses(request, out check);
                    // Every complete frame is recorded before the address check, and parsed
                    // details are attached only when parsing succeeded.
                    if (Verbose) RecordPacket(request, info.RemoteEndPoint, true, info, matched ? check : null, "Modbus TCP");
                    // Requests that MatchesServer rejects for the current SlaveId get no reply and
                    // are not counted, but the connection stays open.
                    if (!MbPduCodec.MatchesServer(check, SlaveId)) continue;
                    Stats.RequestCount++;
                    Stats.LastRequestAt = DateTime.Now;
                    // The response is built from the shared memory and the CPU's current status
                    // and written back on the same stream.
                    byte[] response = MbProtocolEngine.Handle(_memory, SlaveId, check, _cpu.Status);
                    stream.Write(response, 0, response.Length);
                    Stats.ResponseCount++;
                    Stats.LastResponseAt = DateTime.Now;
                    if (Verbose) RecordPacket(response, info.RemoteEndPoint, false, info, check, "Modbus TCP");
                }
            }
            catch (Exception ex) { Stats.OtherErrors++; if (_running) RaiseLog("连接 " + info.RemoteEndPoint + " 异常：" + ex.Message); }
            finally { RemoveClient(client, info); try { client.Close(); } catch { } }
        }

        /// <summary>
        /// Same as TcpAcceptLoop, but connections are labelled RTU over TCP and served by
        /// RtuTcpClientLoop.
        /// </summary>
        private void RtuAcceptLoop()
        {
            while (_running)
            {
                TcpClient client = null;
                MbClientInfo info = null;
                try
                {
                    client = _rtuListener.AcceptTcpClient();
                    lock (_clientsLock) _tcpClients.Add(client);
                    string remote = client.Client.RemoteEndPoint != null ? client.Client.RemoteEndPoint.ToString() : "?";
                    info = AddClient(remote, "RTU over TCP");
                    RaiseLog("连接 " + remote);
                    Thread t = new Thread(delegate () { RtuTcpClientLoop(client, info); });
                    t.IsBackground = true; t.Name = "MbRtuClient-" + info.Id; t.Start();
                }
                catch (ObjectDisposedException) { }
                catch (SocketException se)
                {
                    Stats.SocketErrors++;
                    RaiseLog("接受连接失败：" + se.Message);
                }
                catch (Exception ex)
                {
                    Stats.OtherErrors++;
                    RaiseLog("接受连接失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// RTU frames have no length header, so a frame ends when the line goes quiet: bytes
        /// collect in a 4096-byte buffer and are handed on as one frame after a gap.
        /// </summary>
        private void RtuTcpClientLoop(TcpClient client, MbClientInfo info)
        {
            client.NoDelay = true;
            client.ReceiveTimeout = 3000;
            client.SendTimeout = 3000;
            NetworkStream stream = null;
            try
            {
                stream = client.GetStream();
                byte[] buffer = new byte[4096];
                int count = 0;
                DateTime lastByte = DateTime.Now;
                while (_running && client.Connected)
                {
                    // Polls every 5 ms instead of blocking, so the time since the last byte can be
                    // measured.
                    if (!stream.DataAvailable)
                    {
                        Thread.Sleep(5);
                        TimeSpan waited = DateTime.Now - lastByte;
                        // A frame is sent on once at least 5 bytes are buffered and 5 ms have
                        // passed since the last read; e.g. an 8-byte request arriving at once is
                        // flushed on the next idle poll, while 3 stray bytes wait for more data.
                        if (count >= 5 && waited.TotalMilliseconds >= 5)
                        {
                            byte[] frame = new byte[count];
                            Buffer.BlockCopy(buffer, 0, frame, 0, count);
                            HandleRtuFrame(frame, stream, info);
                            count = 0;
                        }
                        // A readable socket with nothing to read means the peer closed the connection.
                        if (client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0) break;
                        continue;
                    }
                    int readNow = stream.Read(buffer, count, buffer.Length - count);
                    // A read of zero means the peer closed the connection.
                    if (readNow <= 0) break;
                    count += readNow;
                    // Only actual data moves the gap timer, so idle polling never resets it.
                    lastByte = DateTime.Now;
                }
            }
            catch (Exception ex) { Stats.OtherErrors++; if (_running) RaiseLog("连接 " + info.RemoteEndPoint + " 异常：" + ex.Message); }
            finally { RemoveClient(client, info); try { client.Close(); } catch { } }
        }

        /// <summary>
        /// Reads the serial port with the same gap framing as the RTU-over-TCP loop, but polls
        /// every 3 ms, ends a frame after 4 ms of silence and uses a 260-byte buffer.
        /// </summary>
        private void SerialLoop()
        {
            byte[] buffer = new byte[260];
            int count = 0;
            DateTime lastByte = DateTime.Now;
            while (_running)
            {
                try
                {
                    int idle = _serial != null ? _serial.BytesToRead : 0;
                    if (idle == 0)
                    {
                        Thread.Sleep(3);
                        TimeSpan waited = DateTime.Now - lastByte;
                        if (count >= 5 && waited.TotalMilliseconds >= 4)
                        {
                            byte[] frame = new byte[count];
                            Buffer.BlockCopy(buffer, 0, frame, 0, count);
                            HandleSerialFrame(frame, MbLinkMode.SerialOnly);
                            count = 0;
                        }
                        continue;
                    }
                    // When the buffer is full, the bytes collected so far are dropped and reading
                    // starts over at the front.
                    if (count >= buffer.Length) { count = 0; }
                    count += _serial.Read(buffer, count, buffer.Length - count);
                    lastByte = DateTime.Now;
                }
                catch (TimeoutException) { }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    Stats.OtherErrors++;
                    RaiseLog("串口异常：" + ex.Message);
                    break;
                }
            }
            // Closes the port on the way out, whether the loop ended through Stop or an error.
            try { if (_serial != null && _serial.IsOpen) _serial.Close(); } catch { }
        }

        /// <summary>
        /// Creates the display entry and raises ClientsChanged while still holding the lock;
        /// handlers on the same thread can still call GetClients because the lock is re-entrant.
        /// </summary>
        private MbClientInfo AddClient(string remote, string frameType)
        {
            lock (_clientsLock)
            {
                MbClientInfo info = new MbClientInfo();
                info.Id = ++_nextClientId;
                info.RemoteEndPoint = remote;
                info.FrameType = frameType;
                info.ConnectedAt = DateTime.Now;
                _clientInfos.Add(info);
                RaiseClientsChanged();
                return info;
            }
        }

        /// <summary>
        /// Looks the entry up by its remote string, so a second Start without a Stop in between
        /// reuses the existing serial entry instead of adding another.
        /// </summary>
        private MbClientInfo EnsureSerialClient(string remote)
        {
            lock (_clientsLock)
            {
                for (int i = 0; i < _clientInfos.Count; i++)
                {
                    if (_clientInfos[i].RemoteEndPoint == remote) return _clientInfos[i];
                }
            }
            return AddClient(remote, "RTU");
        }

        /// <summary>
        /// Removing an item that is not present does nothing, so this is harmless after
        /// DisconnectAll has already cleared both lists.
        /// </summary>
        private void RemoveClient(TcpClient client, MbClientInfo info)
        {
            lock (_clientsLock)
            {
                _tcpClients.Remove(client);
                _clientInfos.Remove(info);
            }
            RaiseClientsChanged();
        }

        /// <summary>
        /// Builds one display record per frame; responses are recorded with their request's
        /// details, and each request also updates the client entry through ApplyRequest.
        /// </summary>
        private void RecordPacket(byte[] frame, string remote, bool isRequest,
            MbClientInfo client, MbRequestInfo req, string link)
        {
            MbPacketRecord rec = new MbPacketRecord();
            // Indexes increase across all threads and channels, starting at 1.
            rec.Index = System.Threading.Interlocked.Increment(ref _packetIndex);
            rec.Time = DateTime.Now;
            rec.Remote = remote;
            rec.Direction = isRequest ? "REQ" : "RSP";
            rec.Data = MbPduCodec.BytesToHex(frame);
            rec.ClientId = client != null ? client.Id : 0;
            rec.Protocol = "Modbus";
            rec.Link = link;
            if (req != null)
            {
                rec.Function = req.FunctionCode;
                rec.StartAddr = req.StartAddress;
                rec.Quantity = req.Quantity;
                rec.Summary = MbPduCodec.FunctionName(req.FunctionCode) + " addr=" + req.StartAddress
                    + " qty=" + req.Quantity + " node=" + req.SlaveId
                    + " Table=" + (MbPduCodec.IsReadCoilOrInput(req.FunctionCode) ? 0 : 1);
                if (client != null) client.ApplyRequest(req);
            }
            // Events are raised on the worker thread that handled the frame, so UI subscribers
            // must marshal to their own thread.
            PacketRecorded?.Invoke(rec);
        }

        /// <summary>
        /// Loops because one Read may return fewer bytes than asked; returns null if the stream
        /// closes first, discarding any partial data.
        /// </summary>
        private static byte[] ReadFull(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int total = 0;
            while (total < count)
            {
                int n = stream.Read(buffer, total, count - total);
                if (n <= 0) return null;
                total += n;
            }
            return buffer;
        }

        /// <summary>
        /// Raised on whichever thread logs, including the accept, client and serial threads.
        /// </summary>
        private void RaiseLog(string message)
        {
            Log?.Invoke(message);
        }

        private void RaiseClientsChanged()
        {
            ClientsChanged?.Invoke();
        }
    }
}
