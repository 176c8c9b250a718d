/*
 * Runs a Modbus slave simulator that answers requests on up to three links at once: MBAP over TCP,
 * RTU frames carried over a second TCP port, and a serial RTU port. Start opens each link that
 * LinkMode enables. Each link gets its own background thread, and every TCP connection gets a
 * further thread. Every thread passes complete requests to the protocol handlers together with the
 * shared PlcMemory and MbCpuState, writes the reply back, and sends both frames to RecordPacket.
 * RecordPacket updates Stats and raises PacketRecorded. The client lists are guarded by one lock,
 * and the volatile _running flag tells every loop when to stop.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace zenrelin.MbCore
{
    public sealed class MbDeviceServer : IDisposable
    {
        /// <summary>
        /// Register store used by every request on every link. It may be shared with the caller, so
        /// writes from any client are visible to all the others.
        /// </summary>
        private readonly PlcMemory _memory;
        /// <summary>
        /// Passed to every handler along with _memory. Its ModelText is kept in step with CpuType.
        /// </summary>
        private readonly MbCpuState _cpu = new MbCpuState();
        /// <summary>
        /// Guards both _tcpClients and _clientInfos, which the accept, client, serial and caller
        /// threads all change.
        /// </summary>
        private readonly object _clientsLock = new object();
        /// <summary>
        /// Sockets from both TCP listeners, held so that Stop and DisconnectAll can close them and
        /// break their client threads out of blocking reads.
        /// </summary>
        private readonly List<TcpClient> _tcpClients = new List<TcpClient>();
        /// <summary>
        /// Records handed out by GetClients. Unlike _tcpClients, this list also holds the serial
        /// port entry.
        /// </summary>
        private readonly List<MbClientInfo> _clientInfos = new List<MbClientInfo>();

        private TcpListener _tcpListener;
        private TcpListener _rtuListener;
        private Thread _tcpAcceptThread;
        private Thread _rtuAcceptThread;
        private Thread _serialThread;
        private SerialPort _serial;
        /// <summary>
        /// Volatile so that worker threads see Stop's false without taking a lock. Every loop tests
        /// it on each pass.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Raised with Interlocked.Increment from several threads, so the first record gets index 1
        /// and indexes never repeat.
        /// </summary>
        private long _packetIndex;
        /// <summary>
        /// AddClient increments this and subtracts one, so ids come out as 1, 2, 3 in order.
        /// </summary>
        private int _nextClientId = 1;
        private SimPlcType _plcType = SimPlcType.Full;
        private bool _disposed;

        public byte ServerNode { get; set; } = 1;
        public byte SlaveId { get => ServerNode; set => ServerNode = value; }
        public bool Verbose { get; set; }
        public MbLinkMode LinkMode { get; set; } = MbLinkMode.All;
        public SimPlcType CpuType
        {
            get => _plcType;
            // Changing the model also changes the memory profile and the MaxPoints stamped on
            // clients recorded later; setting the model the memory already has keeps its data.
            // Clients already listed only pick up the new limit on their next Touch.
            set
            {
                _plcType = value;
                _cpu.ModelText = MbProfile.DisplayName(value);
                if (_memory.PlcType != value) _memory.SetProfile(value);
            }
        }
        public SimPlcType PlcType
        {
            get => CpuType;
            set => CpuType = value;
        }
        public int Port { get; private set; }
        public int RtuTcpPort { get; private set; }
        /// <summary>
        /// Returns the RTU-over-TCP port. No UDP socket is opened in this class.
        /// </summary>
        public int UdpPort => RtuTcpPort;
        public string SerialPortName { get; set; } = "";
        public int BaudRate { get; set; } = 9600;
        public Parity SerialParity { get; set; } = Parity.None;
        public int DataBits { get; set; } = 8;
        public StopBits SerialStopBits { get; set; } = StopBits.One;
        public bool IsRunning => _running;
        public bool Running => _running;
        public DateTime StartedAt { get; private set; }
        public MbServerStats Stats { get; private set; } = new MbServerStats();
        public MbCpuState Cpu => _cpu;
        public PlcMemory Memory => _memory;

        public int ClientCount
        {
            get
            {
                lock (_clientsLock)
                {
                    return _clientInfos.Count;
                }
            }
        }

        public event Action<string> Log;
        public event Action<MbPacketRecord> PacketRecorded;
        public event Action ClientsChanged;

        /// <summary>
        /// A null argument gives the server its own private memory. The default Full profile is
        /// applied to the memory either way, which replaces the profile on a shared instance.
        /// </summary>
        public MbDeviceServer(PlcMemory sharedMemory)
        {
            _memory = sharedMemory ?? new PlcMemory();
            _memory.SetProfile(_plcType);
            _cpu.ModelText = MbProfile.DisplayName(_plcType);
        }

        public MbDeviceServer() : this(null) { }

        private bool TcpEnabled
        {
            get { return LinkMode == MbLinkMode.All || LinkMode == MbLinkMode.TcpOnly; }
        }

        private bool RtuTcpEnabled
        {
            get { return LinkMode == MbLinkMode.All || LinkMode == MbLinkMode.RtuOverTcp; }
        }

        private bool SerialEnabled
        {
            // Even in All mode, the serial link is skipped when no port name is set, so TCP-only
            // setups need no serial configuration.
            get { return (LinkMode == MbLinkMode.All || LinkMode == MbLinkMode.SerialRtu) && !string.IsNullOrWhiteSpace(SerialPortName); }
        }

        /// <summary>
        /// Opens each enabled link on its own, so one link failing doesn't stop the others. Calling
        /// it while already running does nothing and returns true.
        /// </summary>
        public bool Start(int port)
        {
            if (_running)
            {
                return true;
            }

            bool started = false;
            // Set before the threads start, because each loop exits at once if it reads false.
            _running = true;
            StartedAt = DateTime.Now;

            if (TcpEnabled)
            {
                try
                {
                    _tcpListener = new TcpListener(IPAddress.Any, port);
                    _tcpListener.Start();
                    // Read back from the socket, so a requested port of 0 reports the port the
                    // system actually chose.
                    Port = ((IPEndPoint)_tcpListener.LocalEndpoint).Port;
                    _tcpAcceptThread = new Thread(TcpAcceptLoop) { IsBackground = true, Name = "MODBUS-TCP-ACCEPT" };
                    _tcpAcceptThread.Start();
                    started = true;
                }
                catch (Exception ex)
                {
                    Port = 0;
                    RaiseLog("监听TCP端口 " + port.ToString() + " 失败: " + ex.Message);
                }
            }

            if (RtuTcpEnabled)
            {
                try
                {
                    // The RTU link sits one port above the TCP link, for example 502 gives 503. If
                    // port is 0, both listeners take system-chosen ports instead.
                    int rtuTcpPort = port == 0 ? 0 : port + 1;
                    _rtuListener = new TcpListener(IPAddress.Any, rtuTcpPort);
                    _rtuListener.Start();
                    RtuTcpPort = ((IPEndPoint)_rtuListener.LocalEndpoint).Port;
                    _rtuAcceptThread = new Thread(RtuAcceptLoop) { IsBackground = true, Name = "MODBUS-RTU-TCP-ACCEPT" };
                    _rtuAcceptThread.Start();
                    started = true;
                }
                catch (Exception ex)
                {
                    RtuTcpPort = 0;
                    RaiseLog("监听RTU-over-TCP透传端口失败: " + ex.Message);
                }
            }

            if (SerialEnabled)
            {
                try
                {
                    _serial = new SerialPort(SerialPortName, BaudRate, SerialParity, DataBits, SerialStopBits);
                    _serial.ReadTimeout = 50;
                    _serial.WriteTimeout = 200;
                    _serial.Open();
                    _serialThread = new Thread(SerialLoop) { IsBackground = true, Name = "MODBUS-RTU-SERIAL" };
                    _serialThread.Start();
                    // A serial link has no connect event, so it is listed as a client as soon as
                    // it opens.
                    AddClient(SerialPortName, "串口RTU");
                    started = true;
                }
                catch (Exception ex)
                {
                    // Closes a port object that was created but failed to open, so the port name
                    // isn't left held.
                    try
                    {
                        if (_serial != null)
                        {
                            _serial.Close();
                        }
                    }
                    catch
                    {
                    }
                    _serial = null;
                    RaiseLog(SerialPortName + " 打开失败: " + ex.Message);
                }
            }

            // Fails only when no enabled link came up, including when LinkMode enables none of
            // them. A partial start still returns true.
            if (!started)
            {
                _running = false;
                Port = 0;
                RtuTcpPort = 0;
                RaiseLog("启动Modbus仿真服务失败。");
                return false;
            }

            RaiseLog("Modbus服务已启动 - TCP:" + (Port > 0 ? Port.ToString() : "-") +
                " RTU over TCP:" + (RtuTcpPort > 0 ? RtuTcpPort.ToString() : "-") +
                " 串口:" + ((SerialEnabled && _serial != null) ? SerialPortName : "-") +
                " 站号=" + ServerNode + " CPU=" + MbProfile.DisplayName(CpuType));
            return true;
        }

        /// <summary>
        /// Tears down every link. Threads are not joined, so each one ends on its own once its
        /// socket or port closes.
        /// </summary>
        public void Stop()
        {
            if (!_running)
            {
                return;
            }

            // Cleared first so that the exceptions caused by the closes below find _running false,
            // and the client loops skip their error logging.
            _running = false;

            try
            {
                if (_tcpListener != null)
                {
                    // Stopping the listener makes a blocked AcceptTcpClient throw, which breaks
                    // the accept loop.
                    _tcpListener.Stop();
                }
            }
            catch
            {
            }

            try
            {
                if (_rtuListener != null)
                {
                    _rtuListener.Stop();
                }
            }
            catch
            {
            }

            try
            {
                if (_serial != null && _serial.IsOpen)
                {
                    _serial.Close();
                }
            }
            catch
            {
            }

            // Closing each socket makes its client thread's read fail. That thread's finally then
            // calls RemoveClient, which finds nothing left to remove.
            lock (_clientsLock)
            {
                foreach (TcpClient tcp in _tcpClients)
                {
                    try
                    {
                        tcp.Close();
                    }
                    catch
                    {
                    }
                }
                _tcpClients.Clear();
                _clientInfos.Clear();
            }

            // Port and RtuTcpPort are not reset here, so the log shows the ports that were last in
            // use.
            RaiseLog("Modbus服务已停止 TCP:" + Port.ToString() + " RTU/TCP:" + RtuTcpPort.ToString() + " RTU/串口");
            RaiseClientsChanged();
        }

        /// <summary>
        /// Safe to call more than once. After the first call it only runs Stop.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Stop();
        }

        public void ResetStats()
        {
            Stats.Reset();
        }

        public MbClientInfo[] GetClients()
        {
            lock (_clientsLock)
            {
                return _clientInfos.ToArray();
            }
        }

        /// <summary>
        /// Listeners stay open, so new connections are still accepted. The serial entry is cleared
        /// too, and SerialLoop adds it back on the next frame through EnsureSerialClient.
        /// </summary>
        public void DisconnectAll()
        {
            lock (_clientsLock)
            {
                foreach (TcpClient tcp in _tcpClients)
                {
                    try
                    {
                        tcp.Close();
                    }
                    catch
                    {
                    }
                }
                _tcpClients.Clear();
                _clientInfos.Clear();
            }
            RaiseLog("已断开并清空TCP连接。");
            RaiseClientsChanged();
        }

        /// <summary>
        /// Closes the TCP connection of the client with this id and drops its record; false when
        /// no client has the id.
        /// </summary>
        public bool DisconnectClient(int id)
        {
            MbClientInfo info;
            TcpClient tcp;
            lock (_clientsLock)
            {
                info = _clientInfos.Find(c => c.Id == id);
                if (info == null) return false;
                tcp = _tcpClients.Find(t => { try { return t.Client.RemoteEndPoint.ToString() == info.Remote; } catch { return false; } });
            }
            if (tcp != null) tcp.Close();
            RemoveClient(tcp, info);
            RaiseLog("已断开客户端 ID=" + id);
            return true;
        }

        /// <summary>
        /// Accepts MBAP connections until the listener is stopped or accepting throws.
        /// </summary>
        private void TcpAcceptLoop()
        {
            while (_running && _tcpListener != null)
            {
                TcpClient client;
                try
                {
                    client = _tcpListener.AcceptTcpClient();
                }
                catch
                {
                    break;
                }
                // Turns off Nagle batching so short replies leave without delay.
                client.NoDelay = true;
                lock (_clientsLock)
                {
                    _tcpClients.Add(client);
                }
                MbClientInfo info = AddClient(client.Client.RemoteEndPoint.ToString(), "TCP/MBAP");
                RaiseLog("Modbus-TCP连接: " + info.Remote);
                // One background thread per connection, so a slow client doesn't hold up the
                // others.
                new Thread(() => TcpClientLoop(client, info)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Serves one MBAP connection request by request, in order, until the peer closes, a header
        /// is invalid, or the server stops.
        /// </summary>
        private void TcpClientLoop(TcpClient client, MbClientInfo info)
        {
            string remote = info.Remote;
            NetworkStream stream;
            try
            {
                stream = client.GetStream();
            }
            catch
            {
                RemoveClient(client, info);
                return;
            }
            try
            {
                while (_running)
                {
                    // Fixed MBAP header: transaction id (bytes 0-1), protocol id (2-3), length
                    // (4-5), unit id (6). A null result means the peer closed or the read failed.
                    byte[] head = ReadFull(stream, MbProtocol.MbapHeaderLength);
                    if (head == null)
                    {
                        break;
                    }
                    ushort tid = MbProtocol.ReadU16Be(head, 0);
                    ushort proto = MbProtocol.ReadU16Be(head, 2);
                    // This length counts the unit id plus the PDU. For example, a length of 6
                    // means a 5-byte PDU follows.
                    int length = MbProtocol.ReadU16Be(head, 4);
                    byte unit = head[6];
                    // The protocol id must be 0. A length below 2 leaves no function code, and
                    // anything over 300 is refused. Either way the connection is dropped, because
                    // the stream can no longer be kept in frame.
                    if (proto != MbProtocol.MbapProtocolId || length < 2 || length > 300)
                    {
                        RaiseLog("协议标识/长度非法 (proto=" + proto.ToString("X4") + " len=" + length.ToString() + ") 来自 " + remote);
                        break;
                    }
                    // The unit id was already read as part of the header, so one byte less is read
                    // here.
                    byte[] pdu = ReadFull(stream, length - 1);
                    if (pdu == null || pdu.Length < 1)
                    {
                        break;
                    }
                    // Rebuilds the whole request frame only so that it can be logged. The handler
                    // receives just the PDU.
                    byte[] reqFrame = new byte[head.Length + pdu.Length];
                    Array.Copy(head, 0, reqFrame, 0, head.Length);
                    Array.Copy(pdu, 0, reqFrame, head.Length, pdu.Length);
                    MbRequestInfo req;
                    // ServerNode is passed to the handler. The unit id is not passed, and is only
                    // copied into the reply.
                    byte[] responsePdu = MbProtocol.Handle(pdu, _memory, _cpu, ServerNode, out req);
                    // Echoes the transaction id and unit id so the client can match this reply to
                    // its request.
                    byte[] resp = MbProtocol.WrapTcp(responsePdu, tid, unit);
                    // Both frames are recorded before the write, so a request whose reply fails to
                    // send still shows up in the log.
                    RecordPacket(reqFrame, remote, true, info, req, "TCP/MBAP");
                    RecordPacket(resp, remote, false, info, req, "TCP/MBAP");
                    stream.Write(resp, 0, resp.Length);
                    stream.Flush();
                    if (Verbose)
                    {
                        RaiseLog("TCP 功能码 " + req.Function + " " + req.Address + " 点数=" + req.Points + " " + MbProtocol.EndCodeText(req.EndCode));
                    }
                }
            }
            catch (Exception ex)
            {
                if (_running && Verbose)
                {
                    RaiseLog("TCP客户端错误 " + remote + ": " + ex.Message);
                }
            }
            finally
            {
                try
                {
                    client.Close();
                }
                catch
                {
                }
                RemoveClient(client, info);
            }
        }

        /// <summary>
        /// Same as TcpAcceptLoop, but for the RTU-over-TCP listener and its client loop.
        /// </summary>
        private void RtuAcceptLoop()
        {
            while (_running && _rtuListener != null)
            {
                TcpClient client;
                try
                {
                    client = _rtuListener.AcceptTcpClient();
                }
                catch
                {
                    break;
                }
                client.NoDelay = true;
                lock (_clientsLock)
                {
                    _tcpClients.Add(client);
                }
                MbClientInfo info = AddClient(client.Client.RemoteEndPoint.ToString(), "RTU/TCP透传");
                RaiseLog("RTU over TCP连接: " + info.Remote);
                new Thread(() => RtuTcpClientLoop(client, info)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// RTU frames have no length header, so bytes are collected in pending and whole frames are
        /// cut off the front as MbRtuFrame finds them.
        /// </summary>
        private void RtuTcpClientLoop(TcpClient client, MbClientInfo info)
        {
            string remote = info.Remote;
            NetworkStream stream;
            try
            {
                stream = client.GetStream();
            }
            catch
            {
                RemoveClient(client, info);
                return;
            }

            // Up to 1024 bytes can wait for a frame to complete. Each read takes at most 256.
            byte[] pending = new byte[1024];
            int pendingLen = 0;
            byte[] readBuffer = new byte[256];

            try
            {
                while (_running)
                {
                    int n = stream.Read(readBuffer, 0, readBuffer.Length);
                    if (n <= 0)
                    {
                        break;
                    }

                    // On overflow, both the buffered bytes and the chunk just read are dropped,
                    // and collection restarts from the next read.
                    if (pendingLen + n > pending.Length)
                    {
                        pendingLen = 0;
                    }
                    else
                    {
                        Array.Copy(readBuffer, 0, pending, pendingLen, n);
                        pendingLen += n;
                    }

                    // Several frames may arrive in one read, so extraction repeats until fewer
                    // than 2 bytes remain or no complete frame is found.
                    while (pendingLen >= 2)
                    {
                        // -2 discards everything buffered, -1 waits for more bytes, and any other
                        // value is taken as the length of the frame at the front.
                        int frameLen = MbRtuFrame.TryExtractFrame(pending, pendingLen);
                        if (frameLen == -2)
                        {
                            pendingLen = 0;
                            break;
                        }
                        if (frameLen == -1)
                        {
                            break;
                        }

                        byte[] reqFrame = new byte[frameLen];
                        Array.Copy(pending, reqFrame, frameLen);
                        // Moves the leftover bytes to the front. For example, with 12 bytes
                        // buffered and an 8-byte frame, 4 bytes move to offset 0.
                        Array.Copy(pending, frameLen, pending, 0, pendingLen - frameLen);
                        pendingLen -= frameLen;

                        MbRequestInfo req;
                        // A null reply means nothing is written back, but the request is still
                        // recorded. RaiseLog is passed in only when Verbose is on.
                        byte[] resp = MbRtuFrame.Handle(
                            reqFrame, frameLen, ServerNode, _memory, _cpu, out req,
                            Verbose ? new Action<string>(RaiseLog) : null);
                        RecordPacket(reqFrame, remote, true, info, req, "RTU/TCP透传");
                        if (resp != null)
                        {
                            RecordPacket(resp, remote, false, info, req, "RTU/TCP透传");
                            stream.Write(resp, 0, resp.Length);
                            stream.Flush();
                        }

                        if (Verbose && req != null)
                        {
                            RaiseLog("RTU/TCP 功能码 " + req.Function + " " + req.Address + " 点数=" + req.Points + " " + MbProtocol.EndCodeText(req.EndCode));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (_running && Verbose)
                {
                    RaiseLog("RTU over TCP客户端错误 " + remote + ": " + ex.Message);
                }
            }
            finally
            {
                try
                {
                    client.Close();
                }
                catch
                {
                }
                RemoveClient(client, info);
            }
        }

        /// <summary>
        /// Serial version of the RTU collection loop. It runs until the server stops, the port
        /// closes, or a read fails for a reason other than a timeout.
        /// </summary>
        private void SerialLoop()
        {
            byte[] pending = new byte[1024];
            int pendingLen = 0;
            byte[] readBuffer = new byte[256];
            string remote = SerialPortName;

            while (_running && _serial != null && _serial.IsOpen)
            {
                int n;
                try
                {
                    // Times out after the 50 ms set in Start. The timeout only loops back, which
                    // lets _running be checked again.
                    n = _serial.Read(readBuffer, 0, readBuffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    if (_running)
                    {
                        RaiseLog("串口读取失败: " + ex.Message);
                    }
                    break;
                }

                if (n <= 0)
                {
                    continue;
                }

                // On overflow, the buffer and this chunk are discarded, and the loop goes back to
                // reading without trying to extract.
                if (pendingLen + n > pending.Length)
                {
                    pendingLen = 0;
                    continue;
                }
                Array.Copy(readBuffer, 0, pending, pendingLen, n);
                pendingLen += n;

                while (pendingLen >= 2)
                {
                    int frameLen = MbRtuFrame.TryExtractFrame(pending, pendingLen);
                    if (frameLen == -2)
                    {
                        pendingLen = 0;
                        break;
                    }
                    if (frameLen == -1)
                    {
                        break;
                    }

                    byte[] frame = new byte[frameLen];
                    Array.Copy(pending, frame, frameLen);
                    Array.Copy(pending, frameLen, pending, 0, pendingLen - frameLen);
                    pendingLen -= frameLen;

                    MbRequestInfo req;
                    byte[] resp = MbRtuFrame.Handle(
                        frame, frameLen, ServerNode, _memory, _cpu, out req,
                        Verbose ? new Action<string>(RaiseLog) : null);
                    // Looked up on every frame so that the client entry comes back after
                    // DisconnectAll has cleared it.
                    MbClientInfo info = EnsureSerialClient(remote);
                    RecordPacket(frame, remote, true, info, req, "串口RTU");
                    if (resp != null)
                    {
                        try
                        {
                            // A failed write is only logged. The reply is recorded afterwards
                            // anyway.
                            _serial.Write(resp, 0, resp.Length);
                        }
                        catch (Exception ex)
                        {
                            RaiseLog("串口写入错误: " + ex.Message);
                        }
                        RecordPacket(resp, remote, false, info, req, "串口RTU");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a client record with the next id and the current model's point limit, adds it
        /// under the lock, and then notifies subscribers outside the lock.
        /// </summary>
        private MbClientInfo AddClient(string remote, string frameType)
        {
            MbClientInfo info = new MbClientInfo();
            // With _nextClientId at 1, the increment gives 2, so this client's id is 1.
            info.Id = Interlocked.Increment(ref _nextClientId) - 1;
            info.Remote = remote;
            info.FrameType = frameType;
            info.MaxPoints = MbProfile.MaxPoints(CpuType);
            lock (_clientsLock)
            {
                _clientInfos.Add(info);
            }
            RaiseClientsChanged();
            return info;
        }

        /// <summary>
        /// Finds the serial entry by port name and frame type. The lock is released before
        /// AddClient takes it again.
        /// </summary>
        private MbClientInfo EnsureSerialClient(string remote)
        {
            lock (_clientsLock)
            {
                foreach (MbClientInfo c in _clientInfos)
                {
                    if (c.Remote == remote && c.FrameType == "串口RTU")
                    {
                        return c;
                    }
                }
            }
            return AddClient(remote, "串口RTU");
        }

        /// <summary>
        /// Removing an item that Stop or DisconnectAll already cleared does nothing, but
        /// subscribers are still notified.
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
        /// Builds one log record, adds its bytes to the received or sent counters, and counts
        /// requests by kind. It runs on the link's own thread.
        /// </summary>
        private void RecordPacket(byte[] frame, string remote, bool isRequest, MbClientInfo client, MbRequestInfo req, string link)
        {
            // A null frame is recorded as an empty one, so its length and byte counts are 0.
            byte[] safe = frame == null ? new byte[0] : frame;
            MbPacketRecord rec = new MbPacketRecord();
            rec.Index = Interlocked.Increment(ref _packetIndex);
            rec.Time = DateTime.Now;
            rec.Direction = isRequest ? "接收" : "发送";
            rec.Remote = remote;
            // When the handler gave no request info, the link name fills both the function and
            // detail columns.
            rec.Function = req == null ? link : req.Function;
            rec.Address = req == null ? "" : req.Address;
            rec.Length = safe.Length;
            rec.Detail = req == null ? link : link + "  " + MbProtocol.EndCodeText(req.EndCode) + "  " + req.Points.ToString() + " 点";
            rec.Hex = MbHex.Dump(safe, 64);
            rec.IsError = req != null && req.IsError;

            // Request bytes count as received and reply bytes as sent. For example, a 12-byte
            // request adds (12, 0).
            Stats.AddBytes(isRequest ? safe.Length : 0, isRequest ? 0 : safe.Length);
            if (client != null && isRequest)
            {
                client.Touch(link, MbProfile.MaxPoints(CpuType));
            }

            // Only requests with parsed info are counted. A request that is both an error and a
            // read is counted in both tallies. Non-read functions whose name contains 写 are
            // counted as writes, and the rest as other.
            if (isRequest && req != null)
            {
                Stats.AddRequest();
                if (req.IsError)
                {
                    Stats.AddError();
                }
                if (req.IsRead)
                {
                    Stats.AddRead();
                }
                else if (req.Function.IndexOf("写", StringComparison.Ordinal) >= 0)
                {
                    Stats.AddWrite();
                }
                else
                {
                    Stats.AddOther();
                }
            }

            // The delegate is copied first, so a subscriber removed on another thread can't leave
            // a null to call.
            Action<MbPacketRecord> handler = PacketRecorded;
            if (handler != null)
            {
                handler(rec);
            }
        }

        /// <summary>
        /// Loops until exactly count bytes have arrived, because one Read may return fewer. Returns
        /// null on end of stream or on any read error.
        /// </summary>
        private static byte[] ReadFull(NetworkStream stream, int count)
        {
            byte[] buf = new byte[count];
            int off = 0;
            while (off < count)
            {
                int n;
                try
                {
                    n = stream.Read(buf, off, count - off);
                }
                catch
                {
                    return null;
                }
                if (n <= 0)
                {
                    return null;
                }
                off += n;
            }
            return buf;
        }

        /// <summary>
        /// Handlers run on whichever thread logs, which is often a worker thread, so UI subscribers
        /// must marshal to their own thread.
        /// </summary>
        private void RaiseLog(string message)
        {
            Action<string> h = Log;
            if (h != null)
            {
                h(message);
            }
        }

        /// <summary>
        /// Raised from the accept, client and serial threads as well as from caller threads.
        /// </summary>
        private void RaiseClientsChanged()
        {
            Action h = ClientsChanged;
            if (h != null)
            {
                h();
            }
        }
    }
}
