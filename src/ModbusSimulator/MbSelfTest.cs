/*
 * Runs a fixed list of Modbus checks and returns one pass/fail item per check, in the order they
 * ran. Offline CRC and device-table checks come first. Then a single MbClientProbe connection
 * carries the register, coil, exception and TxID checks, in sequence. RTU frame checks run only
 * when the probe reports an RTU link, and a second TCP connection is then tested. Serial port
 * enumeration comes last. Every check goes through Check, so a failing check adds a failed item
 * and the next check still runs.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// One-click self-test runner.
    /// Uses its own <see cref="MbClientProbe"/> against the running simulator.
    /// </summary>
    public static class MbSelfTest
    {
        /// <summary>
        /// Forwards with rtuTcpPort 0 and no PlcMemory. The connect detail text then has no RTU
        /// port part, and the memory-backed value checks in 7.8 and 7.13 only confirm that the
        /// reads succeed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static SelfTestItem[] RunAll(string host, int port)
        {
            return RunAll(host, port, 0, null);
        }

        /// <summary>
        /// Same as the full overload without a PlcMemory, so checks that compare against memory
        /// contents only verify the response status.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static SelfTestItem[] RunAll(string host, int tcpPort, int rtuTcpPort)
        {
            return RunAll(host, tcpPort, rtuTcpPort, null);
        }

        /// <summary>
        /// The network checks share one probe and one simulator state, so their order matters. For
        /// example, the mask write needs the FC6 preset just before it, and several checks reuse
        /// addresses 100 and 200 that earlier checks wrote.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static SelfTestItem[] RunAll(string host, int tcpPort, int rtuTcpPort, PlcMemory memory)
        {
            // Results are appended in run order and returned as an array; nothing is removed or
            // reordered.
            List<SelfTestItem> list = new List<SelfTestItem>();

            // ---- offline checks ----
            Check(list, StringTable.Get(7312), () =>
            {
                // The checksum over a fixed six-byte request must equal the constant below; any
                // other result fails the check and shows the computed value.
                ushort crc = MbCrc16.Compute(new byte[] { 1, 3, 0, 0, 0, 10 });
                if (crc != 0xCDC5) throw new Exception(StringTable.Get(62608) + crc.ToString(StringTable.Get(62662)));
                return StringTable.Get(62670);
            });
            Check(list, StringTable.Get(7372), () =>
            {
                // A second known frame and constant guard against a CRC routine that matches only
                // one input.
                ushort crc = MbCrc16.Compute(new byte[] { 0x01, 0x04, 0x02, 0xFF, 0xFF });
                if (crc != 0x80B8) throw new Exception(StringTable.Get(62710) + crc.ToString(StringTable.Get(62662)));
                return StringTable.Get(62764);
            });
            Check(list, StringTable.Get(7426), () =>
            {
                // The device table must have exactly four entries, and the looked-up entry must
                // have WordCode 3. Area 1 must be a bit area and area 4 must not. The Full profile
                // limit at index 3 must be 65536. The first mismatch found throws.
                if (MbDevices.AllDevices.Length != 4) throw new Exception(StringTable.Get(62790));
                if (MbDevices.Find(StringTable.Get(50956)).WordCode != 3) throw new Exception(StringTable.Get(62808));
                if (!MbDevices.IsBitArea(1) || MbDevices.IsBitArea(4)) throw new Exception(StringTable.Get(62826));
                if (MbProfile.DeviceLimits(SimPlcType.Full)[3] != 65536) throw new Exception(StringTable.Get(62842));
                return StringTable.Get(62874);
            });

            // ---- network checks ----
            MbClientProbe probe = new MbClientProbe();
            // The try/finally disposes the probe even if a check outside Check throws.
            try
            {
                bool connected = false;
                // A connect failure is recorded as a failed item, and connected stays false, so
                // every network check below is skipped rather than reported.
                try { probe.Connect(host, tcpPort, rtuTcpPort); connected = true; }
                catch (Exception ex) { list.Add(new SelfTestItem(StringTable.Get(7450), false, ex.Message)); }

                if (connected)
                {
                    // The success detail includes the TCP port and appends the RTU port only when
                    // rtuTcpPort is positive.
                    list.Add(new SelfTestItem(StringTable.Get(7450), true, StringTable.Get(7466) + tcpPort.ToString() + (rtuTcpPort > 0 ? StringTable.Get(7478) + rtuTcpPort.ToString() : "")));

                    // 7.1 normal read — TxID echo
                    Check(list, StringTable.Get(7514), () =>
                    {
                        // FC3 read of one register at address 0. The response TxId must equal the
                        // probe's LastTxId, which shows the server echoed the request's
                        // transaction id; the unit id must be 1.
                        MbResponse r = probe.Execute(0x03, new byte[] { 0x00, 0x00, 0x00, 0x01 });
                        if (r.TxId != probe.LastTxId)
                            throw new Exception(StringTable.Get(63072) + r.TxId.ToString());
                        if (r.UnitId != 1) throw new Exception(StringTable.Get(63090) + r.UnitId.ToString());
                        if (!r.IsSuccess) throw new Exception(StringTable.Get(63108) + r.ExceptionCode.ToString());
                        return StringTable.Get(63126) + r.TxId.ToString() + StringTable.Get(63140) + r.UnitId.ToString();
                    });

                    // 7.2 write single then read back (FC6 + FC3)
                    Check(list, StringTable.Get(7550), () =>
                    {
                        // FC6 writes 0x1234 to register 100 (0x0064). A Data length of at least 4
                        // covers the address and value echo.
                        MbResponse wr = probe.Execute(0x06, new byte[] { 0x00, 0x64, 0x12, 0x34 });
                        if (!wr.IsSuccess || wr.Data.Length < 4) throw new Exception(StringTable.Get(63160));
                        // Data[0] is the byte count of the FC3 reply, so the register's high and
                        // low bytes are Data[1] and Data[2].
                        MbResponse rd = probe.Execute(0x03, new byte[] { 0x00, 0x64, 0x00, 0x01 });
                        if (!rd.IsSuccess || rd.Data.Length < 3) throw new Exception(StringTable.Get(63182));
                        if (rd.Data[1] != 0x12 || rd.Data[2] != 0x34)
                            throw new Exception(StringTable.Get(63206) + rd.Data[1].ToString(StringTable.Get(1234)) + StringTable.Get(324) + rd.Data[2].ToString(StringTable.Get(1234)));
                        return StringTable.Get(63222);
                    });

                    // 7.3 block write (FC16) then read back
                    Check(list, StringTable.Get(7594), () =>
                    {
                        // FC16 request: start 200 (0x00C8), quantity 3, byte count 6, then three
                        // big-endian words 0x0001, 0xABCD, 0xFFFF.
                        MbResponse wr = probe.Execute(0x10, new byte[]
                        {
                            0x00, 0xC8, 0x00, 0x03, 0x06,
                            0x00, 0x01, 0xAB, 0xCD, 0xFF, 0xFF
                        });
                        if (!wr.IsSuccess) throw new Exception(StringTable.Get(63266) + wr.ExceptionCode.ToString());
                        MbResponse rd = probe.Execute(0x03, new byte[] { 0x00, 0xC8, 0x00, 0x03 });
                        if (!rd.IsSuccess || rd.Data.Length < 7) throw new Exception(StringTable.Get(63288));
                        // Three registers give a byte count of 3 × 2 = 6.
                        if (rd.Data[0] != 6) throw new Exception(StringTable.Get(63306));
                        ushort[] expect = new ushort[] { 1, 0xABCD, 0xFFFF };
                        for (int i = 0; i < 3; i++)
                        {
                            // Rebuilds each word from two bytes. For i = 1 it reads Data[3] = 0xAB
                            // and Data[4] = 0xCD, giving 0xABCD.
                            ushort v = (ushort)((rd.Data[1 + i * 2] << 8) | rd.Data[2 + i * 2]);
                            if (v != expect[i]) throw new Exception(StringTable.Get(1316) + i.ToString() + StringTable.Get(63324) + v.ToString(StringTable.Get(62662)));
                        }
                        return StringTable.Get(63338);
                    });

                    // 7.4 mask write (FC22)
                    Check(list, StringTable.Get(7634), () =>
                    {
                        // Presets register 250 (0x00FA) to 0x00FF; the result is not checked, but
                        // the mask check below depends on this value.
                        probe.Execute(0x06, new byte[] { 0x00, 0xFA, 0x00, 0xFF });
                        // FC22 with AND mask 0x00F0 and OR mask 0x000C. Modbus defines the result
                        // as (current AND and) OR (or AND NOT and), which gives (0xFF & 0xF0) |
                        // (0x0C & 0xFF0F) = 0xF0 | 0x0C = 0xFC.
                        MbResponse wr = probe.Execute(0x16, new byte[] { 0x00, 0xFA, 0x00, 0xF0, 0x00, 0x0C });
                        if (!wr.IsSuccess) throw new Exception(StringTable.Get(63430) + wr.ExceptionCode.ToString());
                        MbResponse rd = probe.Execute(0x03, new byte[] { 0x00, 0xFA, 0x00, 0x01 });
                        ushort v = (ushort)((rd.Data[1] << 8) | rd.Data[2]);
                        if (v != 0xFC) throw new Exception(StringTable.Get(63448) + v.ToString(StringTable.Get(62662)) + StringTable.Get(63466));
                        return StringTable.Get(63490);
                    });

                    // 7.5 coil write + coil read
                    Check(list, StringTable.Get(7656), () =>
                    {
                        // FC5 value 0xFF00 turns coil 3 on. The read of coils 0 to 7 then packs
                        // coil 3 into bit 3 of the first data byte, mask 0x08.
                        MbResponse wr = probe.Execute(0x05, new byte[] { 0x00, 0x03, 0xFF, 0x00 });
                        if (!wr.IsSuccess) throw new Exception(StringTable.Get(63566));
                        MbResponse rd = probe.Execute(0x01, new byte[] { 0x00, 0x00, 0x00, 0x08 });
                        if (!rd.IsSuccess || rd.Data.Length < 2) throw new Exception(StringTable.Get(63578));
                        if ((rd.Data[1] & 0x08) == 0) throw new Exception(StringTable.Get(63596));
                        // Value 0x0000 turns the same coil off. The second read must show bit 3
                        // clear, so the check proves both transitions.
                        wr = probe.Execute(0x05, new byte[] { 0x00, 0x03, 0x00, 0x00 });
                        if (!wr.IsSuccess) throw new Exception(StringTable.Get(63642));
                        rd = probe.Execute(0x01, new byte[] { 0x00, 0x00, 0x00, 0x08 });
                        if ((rd.Data[1] & 0x08) != 0) throw new Exception(StringTable.Get(63654));
                        return StringTable.Get(63674);
                    });

                    // 7.6 exception: FC05 with an illegal coil value
                    Check(list, StringTable.Get(7714), () =>
                    {
                        // FC5 accepts only 0xFF00 or 0x0000 as a value; 0x1234 must produce
                        // exception code 3.
                        MbResponse r = probe.Execute(0x05, new byte[] { 0x00, 0x03, 0x12, 0x34 });
                        if (!r.IsException || r.ExceptionCode != 3)
                            throw new Exception(StringTable.Get(63728) + r.ExceptionCode.ToString());
                        return StringTable.Get(63756);
                    });

                    // 7.7 multiple coil write (FC15) then read back
                    Check(list, StringTable.Get(7748), () =>
                    {
                        // FC15 writes 10 coils from address 0 with byte count 2. 0x55 sets coils
                        // 0, 2, 4 and 6. 0x02 sets bit 1 of the second byte, which is coil 9.
                        MbResponse r = probe.Execute(0x0F, new byte[] { 0x00, 0x00, 0x00, 0x0A, 0x02, 0x55, 0x02 });
                        if (!r.IsSuccess) throw new Exception(StringTable.Get(63810) + r.ExceptionCode.ToString());
                        // The read must return the same two bytes. Coils beyond 10 in the second
                        // byte read as zero, so 0x02 is the full expected value.
                        MbResponse rd = probe.Execute(0x01, new byte[] { 0x00, 0x00, 0x00, 0x0A });
                        if (!rd.IsSuccess || rd.Data.Length < 3) throw new Exception(StringTable.Get(63578));
                        if (rd.Data[1] != 0x55 || rd.Data[2] != 0x02)
                            throw new Exception(StringTable.Get(63830) + rd.Data[1].ToString(StringTable.Get(1234)) + StringTable.Get(324) + rd.Data[2].ToString(StringTable.Get(1234)));
                        return StringTable.Get(63846);
                    });

                    // 7.8 values set in memory are visible through FC4 and FC2
                    Check(list, StringTable.Get(7776), () =>
                    {
                        if (memory != null)
                        {
                            // Writes straight into simulator memory, bypassing Modbus: word 90 of
                            // area 4 and bit 5 of area 2. The reads below expect them through FC4
                            // and FC2.
                            memory.SetWord(PlcMemory.AreaInput, 90, 0x4321);
                            memory.SetBit(PlcMemory.AreaDiscrete, 5, true);
                        }
                        // FC4 at address 0x5A (90) must return 0x43 0x21 when memory was given;
                        // without memory only success and length are checked.
                        MbResponse r = probe.Execute(0x04, new byte[] { 0x00, 0x5A, 0x00, 0x01 });
                        if (!r.IsSuccess || r.Data.Length < 3) throw new Exception(StringTable.Get(63892));
                        if (memory != null && (r.Data[1] != 0x43 || r.Data[2] != 0x21))
                            throw new Exception(StringTable.Get(63910));
                        MbResponse bits = probe.Execute(0x02, new byte[] { 0x00, 0x00, 0x00, 0x08 });
                        if (!bits.IsSuccess || bits.Data.Length < 2) throw new Exception(StringTable.Get(63936));
                        // Bit 5 of the first FC2 data byte is mask 0x20.
                        if (memory != null && (bits.Data[1] & 0x20) == 0) throw new Exception(StringTable.Get(63954));
                        return StringTable.Get(63978);
                    });

                    // 7.9 exception: read quantity over the limit
                    Check(list, StringTable.Get(7820), () =>
                    {
                        // Quantity 0x7E is 126 registers, one more than the 125 that a standard
                        // FC3 reply can carry, so exception code 3 is expected.
                        MbResponse r = probe.Execute(0x03, new byte[] { 0x00, 0x00, 0x00, 0x7E });
                        if (!r.IsException || r.ExceptionCode != 3)
                            throw new Exception(StringTable.Get(64048) + r.ExceptionCode.ToString());
                        return StringTable.Get(64096);
                    });
                    Check(list, StringTable.Get(7858), () =>
                    {
                        // Function 0x45 is sent with two zero bytes and must be rejected with
                        // exception code 1. The reply function byte must be 0x45 with the high bit
                        // set, 0xC5.
                        MbResponse r = probe.Execute(0x45, new byte[2]);
                        if (!r.IsException || r.ExceptionCode != 1)
                            throw new Exception(StringTable.Get(64128) + r.ExceptionCode.ToString());
                        if (r.Func != 0xC5) throw new Exception(StringTable.Get(64156));
                        return StringTable.Get(64188);
                    });
                    Check(list, StringTable.Get(7890), () =>
                    {
                        // Start 0xFFFF with quantity 2 runs past the last address, so exception
                        // code 2 is expected rather than code 3.
                        MbResponse r = probe.Execute(0x03, new byte[] { 0xFF, 0xFF, 0x00, 0x02 });
                        if (!r.IsException || r.ExceptionCode != 2)
                            throw new Exception(StringTable.Get(64230) + r.ExceptionCode.ToString());
                        return StringTable.Get(64258);
                    });

                    // 7.10 plain holding register read at address 100
                    Check(list, StringTable.Get(7916), () =>
                    {
                        // Only success is checked here; the value at address 100 depends on what
                        // earlier checks wrote.
                        MbResponse r = probe.Execute(0x03, new byte[] { 0x00, 0x64, 0x00, 0x01 });
                        if (!r.IsSuccess) throw new Exception(StringTable.Get(64306));
                        return StringTable.Get(64326);
                    });

                    // 7.11 consecutive 20 reads: no duplicate TxID, no desync
                    Check(list, StringTable.Get(7942), () =>
                    {
                        // Twenty back-to-back reads on the same connection; every reply must carry
                        // the TxId of its own request, so a stale or shifted reply fails on the
                        // read index k.
                        for (int k = 0; k < 20; k++)
                        {
                            MbResponse r = probe.Execute(0x03, new byte[] { 0x00, 0x00, 0x00, 0x01 });
                            if (r.TxId != probe.LastTxId) throw new Exception(StringTable.Get(1316) + k.ToString() + StringTable.Get(64350));
                            if (!r.IsSuccess) throw new Exception(StringTable.Get(1316) + k.ToString() + StringTable.Get(64368));
                        }
                        return StringTable.Get(64380);
                    });

                    // 7.12 FC16 float round trip at address 180 (two registers)
                    Check(list, StringTable.Get(7966), () =>
                    {
                        float val = 12.5f;
                        // BitConverter returns the float in machine byte order, little-endian
                        // here. Reversing the bytes gives big-endian, so 12.5f (0x41480000)
                        // becomes register 180 = 0x4148 and register 181 = 0x0000.
                        byte[] le = BitConverter.GetBytes(val);
                        byte[] words = new byte[] { le[3], le[2], le[1], le[0] };   // big-endian
                        MbResponse wr = probe.Execute(0x10, new byte[]
                        {
                            0x00, 0xB4, 0x00, 0x02, 0x04,
                            words[0], words[1], words[2], words[3]
                        });
                        if (!wr.IsSuccess) throw new Exception(StringTable.Get(64428));
                        MbResponse rd = probe.Execute(0x03, new byte[] { 0x00, 0xB4, 0x00, 0x02 });
                        // Skips the byte count in Data[0] and reverses the four bytes back before
                        // decoding, undoing the swap made on write.
                        byte[] back = new byte[] { rd.Data[1], rd.Data[2], rd.Data[3], rd.Data[4] };
                        byte[] le2 = new byte[] { back[3], back[2], back[1], back[0] };
                        float got = BitConverter.ToSingle(le2, 0);
                        // The tolerance allows for float rounding, though 12.5 is exactly
                        // representable.
                        if (Math.Abs(got - val) > 0.0001f) throw new Exception(StringTable.Get(64446) + got.ToString());
                        return StringTable.Get(64460);
                    });

                    // 7.13 a holding register write must not show up in the input register area
                    Check(list, StringTable.Get(7996), () =>
                    {
                        // Writes 0xAABB to holding register 100, then reads input register 100
                        // through FC4. The check fails only if the FC4 read shows 0xAABB while
                        // memory reports input word 100 as 0.
                        probe.Execute(0x06, new byte[] { 0x00, 0x64, 0xAA, 0xBB });
                        MbResponse check = probe.Execute(0x04, new byte[] { 0x00, 0x64, 0x00, 0x01 });
                        ushort read1 = (ushort)((check.Data[1] << 8) | check.Data[2]);
                        if (read1 == 0xAABB && memory != null && memory.GetWord(PlcMemory.AreaInput, 100) == 0)
                            throw new Exception(StringTable.Get(64514));
                        // FC1 coil read at address 100 must also succeed.
                        if (!probe.Execute(0x01, new byte[] { 0x00, 0x64, 0x00, 0x01 }).IsSuccess)
                            throw new Exception(StringTable.Get(64538));
                        return StringTable.Get(64554);
                    });

                    // ---- RTU checks (only when an RTU server is running) ----
                    if (probe.HasRtu)
                    {
                        Check(list, StringTable.Get(8012), () =>
                        {
                            // Sends a raw RTU frame for unit 1 (FC3, register 100, quantity 1)
                            // over the RTU link. The reply must arrive, its CRC must verify over
                            // the whole frame, and byte 1, the function code, must be 0x03.
                            byte[] frame = MbClientProbe.BuildRtuFrame(0x01, 0x03, new byte[] { 0x00, 0x64, 0x00, 0x01 });
                            byte[] resp = probe.RtuRoundtrip(frame);
                            if (resp == null) throw new Exception(StringTable.Get(64602));
                            if (!MbCrc16.Check(resp, resp.Length)) throw new Exception(StringTable.Get(64620));
                            if (resp[1] != 0x03) throw new Exception(StringTable.Get(64642));
                            return StringTable.Get(64660);
                        });
                        Check(list, StringTable.Get(8070), () =>
                        {
                            // RTU FC6 writes 0x7788 to register 300 (0x012C). The value is then
                            // read over the TCP connection, which shows both links share one
                            // memory.
                            byte[] frame = MbClientProbe.BuildRtuFrame(0x01, 0x06, new byte[] { 0x01, 0x2C, 0x77, 0x88 });
                            byte[] resp = probe.RtuRoundtrip(frame);
                            if (resp == null) throw new Exception(StringTable.Get(64702));
                            MbResponse rd = probe.Execute(0x03, new byte[] { 0x01, 0x2C, 0x00, 0x01 });
                            if (rd.Data[1] != 0x77 || rd.Data[2] != 0x88)
                                throw new Exception(StringTable.Get(64722));
                            return StringTable.Get(64772);
                        });
                        Check(list, StringTable.Get(8118), () =>
                        {
                            byte[] frame = MbClientProbe.BuildRtuFrame(0x01, 0x03, new byte[] { 0x00, 0x00, 0x00, 0x01 });
                            // XOR with 0xFF always changes the last CRC byte. A server that checks
                            // CRC must stay silent, and RtuRoundtrip then returns null.
                            frame[frame.Length - 1] ^= 0xFF;   // corrupt CRC
                            byte[] resp = probe.RtuRoundtrip(frame);
                            if (resp != null) throw new Exception(StringTable.Get(64832));
                            return StringTable.Get(64854);
                        });
                        Check(list, StringTable.Get(8150), () =>
                        {
                            // Unit id 9 is a different slave, so no reply is expected.
                            byte[] frame = MbClientProbe.BuildRtuFrame(0x09, 0x03, new byte[] { 0x00, 0x00, 0x00, 0x01 });
                            byte[] resp = probe.RtuRoundtrip(frame);
                            if (resp != null) throw new Exception(StringTable.Get(64878));
                            return StringTable.Get(64902);
                        });
                        Check(list, StringTable.Get(8180), () =>
                        {
                            // Unit 0 is the Modbus broadcast address: the server must not answer,
                            // yet the write of 0x5566 to register 400 (0x0190) must still be
                            // applied, as the TCP read-back confirms.
                            byte[] frame = MbClientProbe.BuildRtuFrame(0x00, 0x06, new byte[] { 0x01, 0x90, 0x55, 0x66 });
                            byte[] resp = probe.RtuRoundtrip(frame);
                            if (resp != null) throw new Exception(StringTable.Get(64934));
                            MbResponse rd = probe.Execute(0x03, new byte[] { 0x01, 0x90, 0x00, 0x01 });
                            if (rd.Data[1] != 0x55 || rd.Data[2] != 0x66)
                                throw new Exception(StringTable.Get(64952));
                            return StringTable.Get(64968);
                        });
                    }

                    // ---- second independent connection ----
                    Check(list, StringTable.Get(8210), () =>
                    {
                        // A second probe connects on the TCP port only, with RTU port 0. Both
                        // connections read register 100 in turn, and using disposes the second one
                        // even when the check fails.
                        using (MbClientProbe second = new MbClientProbe())
                        {
                            second.Connect(host, tcpPort, 0);
                            MbResponse r1 = probe.Execute(0x03, new byte[] { 0x00, 0x64, 0x00, 0x01 });
                            MbResponse r2 = second.Execute(0x03, new byte[] { 0x00, 0x64, 0x00, 0x01 });
                            if (!r1.IsSuccess || !r2.IsSuccess) throw new Exception(StringTable.Get(65030));
                        }
                        return StringTable.Get(65050);
                    });
                }
            }
            finally { probe.Dispose(); }

            // ---- serial port enumeration ----
            Check(list, StringTable.Get(8226), () =>
            {
                // Starts from an empty array so that an exception from GetPortNames, which is
                // swallowed, leads to the no-ports message instead of a failure.
                string[] ports = new string[0];
                try { ports = SerialPort.GetPortNames(); } catch { }
                if (ports.Length > 0)
                    return StringTable.Get(62952) + ports.Length.ToString() + StringTable.Get(62964);
                return StringTable.Get(63010);
            });

            // This runs whether or not the connection succeeded, so the offline and serial items
            // are always present.
            return list.ToArray();
        }

        /// <summary>
        /// Runs one check: the body's return value becomes the detail of a passing item. Any
        /// exception it throws becomes a failing item with the exception message as detail, so one
        /// bad check never stops RunAll.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Check(List<SelfTestItem> list, string name, Func<string> body)
        {
            try
            {
                string detail = body();
                list.Add(new SelfTestItem(name, true, detail));
            }
            catch (Exception ex)
            {
                list.Add(new SelfTestItem(name, false, ex.Message));
            }
        }
    }
}
