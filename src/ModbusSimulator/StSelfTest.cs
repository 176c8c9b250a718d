/*
 * Runs a fixed sequence of independent checks on the ST parser and runtime, the address parser,
 * value codec, PLC memory, config and project storage, the ladder compiler, code completion and
 * PLC profiles, and returns one pass/fail item per check. RunAll hands each check to Check as a
 * delegate. A delegate passes by returning a summary string and fails by throwing, and Check turns
 * either outcome into a SelfTestItem. Runtime checks build a fresh PlcMemory and PlcRuntime
 * through BuildRuntime, then drive scans with Step and read or write memory through the small
 * Get/Set helpers, which go through MbValueCodec with address strings. Each check creates its own
 * memory and objects, so the order of checks only decides the order of the returned items.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 内置自检 - 在 GUI 中一键跑通 ST 解释器的核心用例。
    ///
    /// 用途
    ///   - 出货前快速验证解释器在目标机器上能正常工作（环境差异 / 字符编码 /
    ///     .NET 版本兼容等都可能造成本机与 CI 结果不一致时，跑一次自检就一目了然）
    ///   - 调试 ST 相关问题时把自检结果截图给维护者，比口述“我看到中括号丢了”更可靠
    /// </summary>
    public static class StSelfTest
    {
        /// <summary>
        /// Used by SetReal and GetInt so numbers are formatted and parsed with a '.' decimal
        /// separator whatever the machine's regional settings are.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>依次运行所有自检，并返回每个用例的状态</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SelfTestItem[] RunAll()
        {
            // Items are appended in the order the checks are registered below. A failing check
            // records its message and the next check still runs, so the result has one entry per
            // Check call.
            var list = new List<SelfTestItem>();
            // 1) 解析：带数组 + 表达式 + IF/FOR
            Check(list, "解析 - 数组声明 / IF / FOR", delegate
            {
                var src = "VARIABLES\nb : BOOL : TRUE;\narr : ARRAY [1..3] OF INT;\nEND_VARIABLES\nIF b THEN arr[1] := 1; END_IF;\nFOR i := 1 TO 3 DO arr[i] := i; END_FOR;";
                var r = StParser.Compile(src);
                if (!r.Success) throw new Exception(FirstError(r));
                // Both counts are lower bounds rather than exact values: only too few variables or
                // statements fails the check, while extra ones are accepted.
                if (r.Program.Vars.Count < 2 || r.Program.Body.Items.Count < 3)
                {
                    throw new Exception("解析结果不符合预期：变量 " + r.Program.Vars.Count + "，语句 " + r.Program.Body.Items.Count);
                }
                return r.Program.Vars.Count + " 个变量，顶层语句 " + r.Program.Body.Items.Count + "：通过";
            });

            // 2) 置位 / 保持 / 复位
            Check(list, "置位 / 复位保持", delegate
            {
                var mem = new PlcMemory();
                // q is written only inside the two IFs, so nothing drives it FALSE while both s
                // and r are low; that is what makes the middle step a hold test.
                var rt = BuildRuntime(mem, "VARIABLES s AT M0.0 : BOOL; r AT M0.2 : BOOL; q AT M0.1 : BOOL; END_VARIABLES IF s THEN q := TRUE; END_IF; IF r THEN q := FALSE; END_IF;", 50);
                // The three steps run in sequence on the same memory: set, hold, then reset. Each
                // step relies on the M0.1 value left by the previous scan.
                SetBool(mem, "M0.0", true); rt.Step();
                if (!GetBool(mem, "M0.1")) throw new Exception("M0.0=TRUE 时 M0.1 应为 TRUE");
                // s goes low but r is still low, so neither IF fires and M0.1 must keep the TRUE
                // written on the previous scan.
                SetBool(mem, "M0.0", false); rt.Step();
                if (!GetBool(mem, "M0.1")) throw new Exception("M0.0 保持低电平时 M0.1 应继续保持 TRUE");
                // M0.0 is already FALSE here, so only the reset IF can act on this scan.
                SetBool(mem, "M0.2", true); rt.Step();
                if (GetBool(mem, "M0.1")) throw new Exception("复位脚 M0.2 有效时 M0.1 应清零");
                EnsureNoRuntimeError(rt);
                return "置位 / 保持 / 复位 三步全部符合预期";
            });

            // 3) 接通延时
            Check(list, "接通延时 (TON)", delegate
            {
                var mem = new PlcMemory();
                // The TON has a 1 s preset, and its Q output is bound to done (M1.1) through =>.
                // The runtime is built with a 100 ms scan interval.
                var rt = BuildRuntime(mem, "VARIABLES start AT M1.0 : BOOL; t : TON; done AT M1.1 : BOOL; END_VARIABLES t(IN := start, PT := T#1s, Q => done);", 100);
                SetBool(mem, "M1.0", true); rt.Step();
                if (GetBool(mem, "M1.1")) throw new Exception("输入接通后首次扫描 M1.1 应为 FALSE");
                // Twenty more scans bring the total to 21. At 100 ms per scan that is 2.1 s, well
                // past the 1 s preset, so the timer must have finished.
                for (var i = 0; i < 20; i++) rt.Step();
                if (!GetBool(mem, "M1.1")) throw new Exception("计时到达后 M1.1 应为 TRUE");
                // Dropping IN must clear Q on the very next scan, with no delay.
                SetBool(mem, "M1.0", false); rt.Step();
                if (GetBool(mem, "M1.1")) throw new Exception("输入断开后 M1.1 应清零");
                EnsureNoRuntimeError(rt);
                return "延时接通 / 保持 / 断开清零 三步全部符合预期";
            });

            // 4) TON 计时边界
            Check(list, "TON 计时边界", delegate
            {
                var mem = new PlcMemory();
                var rt = BuildRuntime(mem, "VARIABLES start AT M1.0 : BOOL; t : TON; done AT M1.1 : BOOL; END_VARIABLES t(IN := start, PT := T#500ms, Q => done);", 100);
                SetBool(mem, "M1.0", true);
                // The test expects each Step to count as one 100 ms scan. After 4 scans the
                // elapsed time is 400 ms, which is below the 500 ms preset, so Q must still be
                // off.
                for (var i = 0; i < 4; i++) rt.Step();
                if (GetBool(mem, "M1.1")) throw new Exception("TON 在计时未到 500ms 时不应超时");
                // The fifth scan reaches exactly 500 ms, so Q must turn on when the elapsed time
                // equals the preset, not one scan later.
                rt.Step();
                if (!GetBool(mem, "M1.1")) throw new Exception("TON 在 500ms 后应超时");
                return "500ms 前不超时、500ms 后超时 - 符合预期";
            });

            // 5) REAL 比较与换算
            Check(list, "REAL 比较与换算", delegate
            {
                // Trace for the first scan: a=100.0 and b=80.0, so a > b and result =
                // REAL_TO_INT(100.0) = 100. Trace for the second scan: a=20.0, so a > b is false
                // and result = REAL_TO_INT(20.0 / 2.0) = 10.
                var src = "VARIABLES a AT D10 : REAL; b AT D12 : REAL; result AT D20 : INT; END_VARIABLES IF a > b THEN result := REAL_TO_INT(a); ELSE result := REAL_TO_INT(a / 2.0); END_IF;";
                var mem = new PlcMemory();
                var rt = BuildRuntime(mem, src, 50);
                SetReal(mem, "D10", 100.0); SetReal(mem, "D12", 80.0);
                rt.Step();
                if (GetInt(mem, "D20") != 100) throw new Exception("D10=100.0 时 D20 应为 100");
                // Only D10 is rewritten. D12 keeps 80.0 from before because the memory persists
                // between scans.
                SetReal(mem, "D10", 20.0); rt.Step();
                var r = GetInt(mem, "D20");
                if (r != 10) throw new Exception("D10=20.0 时 D20 应为 10，实际 " + r);
                EnsureNoRuntimeError(rt);
                return "100.0 -> 100、20.0 -> 10 - 通过";
            });

            // 6) 局部变量跨扫描保持，并可取变量快照
            Check(list, "局部变量跨扫描保持", delegate
            {
                // n has no AT address, so its value lives only inside the runtime. Scan 1 gives n
                // = 1 with ready FALSE, and scan 2 gives n = 2 with ready TRUE. This relies on n
                // starting at 0 and being kept between Step calls.
                var src = "VARIABLES n : INT; ready AT M1.2 : BOOL; END_VARIABLES n := n + 1; ready := n >= 2;";
                var mem = new PlcMemory();
                var rt = BuildRuntime(mem, src, 50);
                rt.Step();
                if (GetBool(mem, "M1.2")) throw new Exception("第 1 次扫描后 M1.2 不应为 TRUE");
                rt.Step();
                if (!GetBool(mem, "M1.2")) throw new Exception("第 2 次扫描后 M1.2 应为 TRUE");
                // The snapshot reports values as strings, so the comparison is against the text
                // "2". If no variable named n appears, value stays empty and the check fails
                // showing an empty actual value.
                var vars = rt.GetVariables();
                var value = "";
                foreach (var v in vars)
                    if (v.Name == "n") value = v.Value;
                if (value != "2") throw new Exception("变量 n 的快照值应为 2，实际 " + value);
                EnsureNoRuntimeError(rt);
                return "局部变量跨扫描保持，变量快照值正确";
            });

            // 7) CASE 分支
            Check(list, "CASE 分支", delegate
            {
                // Each scan first resets a, b and c, so only the branch taken on the current scan
                // can leave its bit TRUE.
                var src = "VARIABLES sel AT D0 : INT; a AT M0.1 : BOOL; b AT M1.1 : BOOL; c AT M1.2 : BOOL; END_VARIABLES a := FALSE; b := FALSE; c := FALSE; CASE sel OF 1..3: a := TRUE; 4..6: b := TRUE; ELSE c := TRUE; END_CASE;";
                var mem = new PlcMemory();
                var rt = BuildRuntime(mem, src, 50);
                // Writes sel directly as word 0 of area 3, which this test treats as D0 where sel
                // is declared. Traces: sel=3 falls in 1..3 and sets only a; sel=6 falls in 4..6
                // and sets b; sel=99 matches no range and goes to ELSE, setting c.
                mem.SetWord(PlcMemory.AreaHolding, 0, 3);
                rt.Step();
                if (!GetBool(mem, "M0.1") || GetBool(mem, "M1.1") || GetBool(mem, "M1.2"))
                    throw new Exception("sel=3 时应只进入第 1 个分支");
                mem.SetWord(PlcMemory.AreaHolding, 0, 6);
                // Clears bit 100 of area 1 before the sel=6 scan. The program also resets b
                // itself, so the following M1.1 check depends on the CASE branch setting it.
                mem.SetBit(PlcMemory.AreaCoil, 100, false);
                rt.Step();
                if (!GetBool(mem, "M1.1")) throw new Exception("sel=6 时应进入第 2 个分支");
                mem.SetWord(PlcMemory.AreaHolding, 0, 99);
                rt.Step();
                if (!GetBool(mem, "M1.2")) throw new Exception("sel=99 时应进入 ELSE 分支");
                EnsureNoRuntimeError(rt);
                return "范围分支与 ELSE 分支均符合预期";
            });

            // 8) FOR 循环
            Check(list, "FOR 循环", delegate
            {
                // sum is reset to 0 at the start of each scan, so one Step gives 1+2+3+4 = 10
                // instead of accumulating across scans.
                var src = "VARIABLES i : INT; sum AT D30 : INT; END_VARIABLES sum := 0; FOR i := 1 TO 4 DO sum := sum + i; END_FOR;";
                var mem = new PlcMemory();
                var rt = BuildRuntime(mem, src, 50);
                rt.Step();
                var r = GetInt(mem, "D30");
                if (r != 10) throw new Exception("1..4 累加应得到 10，实际 " + r);
                EnsureNoRuntimeError(rt);
                return "FOR 累加 1..4 = 10 - 通过";
            });

            // 9) WHILE 循环
            Check(list, "WHILE 循环", delegate
            {
                // WHILE tests its condition before each pass. n goes from 0 up to 5, and the loop
                // stops when n < 5 fails, leaving 5 in D32.
                var src = "VARIABLES n AT D32 : INT; END_VARIABLES n := 0; WHILE n < 5 DO n := n + 1; END_WHILE;";
                var mem = new PlcMemory();
                var rt = BuildRuntime(mem, src, 50);
                rt.Step();
                var r = GetInt(mem, "D32");
                if (r != 5) throw new Exception("WHILE 结束后应得到 5，实际 " + r);
                EnsureNoRuntimeError(rt);
                return "WHILE 计数到 5 - 通过";
            });

            // 10) REPEAT 循环
            Check(list, "REPEAT 循环", delegate
            {
                // REPEAT runs its body before testing UNTIL. n becomes 1, 2, then 3, and the loop
                // stops once n >= 3.
                var src = "VARIABLES n AT D34 : INT; END_VARIABLES n := 0; REPEAT n := n + 1; UNTIL n >= 3 END_REPEAT;";
                var mem = new PlcMemory();
                var rt = BuildRuntime(mem, src, 50);
                rt.Step();
                var r = GetInt(mem, "D34");
                if (r != 3) throw new Exception("REPEAT 结束后应得到 3，实际 " + r);
                EnsureNoRuntimeError(rt);
                return "REPEAT 计数到 3 - 通过";
            });

            // 11) IF / ELSIF 分支
            Check(list, "IF / ELSIF 分支", delegate
            {
                // The first IF picks exactly one of a, b and c. The second IF is independent and
                // sets d only when 1 <= sel <= 5.
                var src = "VARIABLES sel AT D0 : INT; a AT M0.1 : BOOL; b AT M1.1 : BOOL; c AT M1.2 : BOOL; d AT M1.3 : BOOL; END_VARIABLES a := FALSE; b := FALSE; c := FALSE; IF sel < 2 THEN a := TRUE; ELSIF sel < 5 THEN b := TRUE; ELSE c := TRUE; END_IF; IF sel >= 1 AND sel <= 5 THEN d := TRUE; END_IF;";
                var mem = new PlcMemory();
                var rt = BuildRuntime(mem, src, 50);
                // Trace for sel=2: it is not < 2 but is < 5, so only b (M1.1) is set, and 1 <= 2
                // <= 5 sets d (M1.3). Trace for sel=9: it takes ELSE (c) and fails the range test,
                // so d is not touched.
                mem.SetWord(PlcMemory.AreaHolding, 0, 2);
                rt.Step();
                if (GetBool(mem, "M0.1") || !GetBool(mem, "M1.1") || GetBool(mem, "M1.2"))
                    throw new Exception("sel=2 时应只进入 ELSIF 分支");
                if (!GetBool(mem, "M1.3")) throw new Exception("sel=2 时 M1.3 应为 TRUE");
                mem.SetWord(PlcMemory.AreaHolding, 0, 9);
                // The program never assigns d FALSE, so M1.3 would keep the TRUE from the sel=2
                // scan. The test clears bit 103 of area 1 first so the check that follows reflects
                // only the sel=9 scan.
                mem.SetBit(PlcMemory.AreaCoil, 103, false);
                rt.Step();
                if (GetBool(mem, "M1.3")) throw new Exception("sel=9 时 M1.3 不应再被置位");
                EnsureNoRuntimeError(rt);
                return "IF / ELSIF / ELSE 与组合条件均符合预期";
            });

            // 12) 二进制指令：OR / AND / XOR / SHL
            Check(list, "二进制与位逻辑指令", delegate
            {
                // Worked values: 16#F0 OR 16#0F = 16#FF = 255; 15 AND 10 = 1111b AND 1010b = 1010b
                // = 10; 5 XOR 10 = 0101b XOR 1010b = 1111b = 15; SHL(1, 5) = 1 shifted left 5
                // places = 32.
                var src = "VARIABLES r1 AT D40 : INT; r2 AT D42 : INT; r3 AT D44 : INT; r4 AT D46 : INT; END_VARIABLES r1 := 16#F0 OR 16#0F; r2 := 15 AND 10; r3 := 5 XOR 10; r4 := SHL(1, 5);";
                var mem = new PlcMemory();
                // One scan is enough because every assignment is unconditional.
                BuildRuntime(mem, src, 50).Step();
                if (GetInt(mem, "D40") != 255) throw new Exception("16#F0 OR 16#0F 应得到 255");
                if (GetInt(mem, "D42") != 10) throw new Exception("15 AND 10 应得到 10");
                if (GetInt(mem, "D44") != 15) throw new Exception("5 XOR 10 应得到 15");
                if (GetInt(mem, "D46") != 32) throw new Exception("SHL(1, 5) 应得到 32");
                return "OR / AND / XOR / SHL - 通过";
            });

            // 13) 复刻实际项目里的 MAIN 脚本（精简版）
            Check(list, "复刻实际项目主程序", delegate
            {
                // 真实项目里的代码太长，这里只摘最有代表性的几个语句来确认
                // 解析器能胜任：声明数组 / 嵌套表达式 / IF…END_IF / 逐条赋值。
                var src = "VARIABLES\nin_phys_NUM : INT := 0;\nin_valid : BOOL := FALSE;\nkey_mask : DWORD := 0;\nplc_DI : ARRAY [0..7] OF BOOL;\nEND_VARIABLES\nIF (in_valid = TRUE) THEN\n    key_mask := 0;\n    key_mask := key_mask + (16#01 * SEL(plc_DI[0], 0, 1));\nEND_IF;\nin_phys_NUM := BCD_TO_INT(key_mask);";
                // Only compilation is checked; nothing runs, so SEL, BCD_TO_INT and the array
                // index just have to be accepted by the parser. Unlike the lower bounds in the
                // first check, the variable count here must match exactly.
                var r = StParser.Compile(src);
                if (!r.Success) throw new Exception(FirstError(r));
                if (r.Program.Vars.Count != 5) throw new Exception("应解析出 5 个变量，实际 " + r.Program.Vars.Count);
                return "解析出 " + r.Program.Vars.Count + " 个变量";
            });

            // 14) 未声明变量报错
            Check(list, "未声明变量报错", delegate
            {
                // x is declared but y is assigned without a declaration, so compilation must fail.
                var r = StParser.Compile("VARIABLES x : INT; END_VARIABLES y := x + 1;");
                if (r.Success) throw new Exception("引用未声明变量却通过解析");
                var named = false;
                // The check passes if any one error message contains the text "y" (ordinal,
                // case-sensitive). The wording and position of the message are not checked.
                foreach (var e in r.Errors)
                    if (e.Message.IndexOf("y", StringComparison.Ordinal) >= 0) named = true;
                if (!named) throw new Exception("错误信息没有指出变量 y");
                return "未声明变量 y 被正确报出";
            });

            // 15) 解析错误回报了行号
            Check(list, "解析错误含行号", delegate
            {
                var r = StParser.Compile("VARIABLES\nx : INT;\nEND_VARIABLES\nIF x > THEN\n    x := 1;\nEND_IF;");
                if (r.Success) throw new Exception("源码明显错误却通过解析");
                var pinned = false;
                foreach (var e in r.Errors) if (e.Line == 4) pinned = true;
                if (!pinned) throw new Exception("错误没有定位到 IF 语句所在的第 4 行");
                return "共 " + r.Errors.Count + " 条错误，定位到第 4 行 - 符合预期";
            });

            // 16) 外部变量按名称引用
            Check(list, "外部变量按名称引用", delegate
            {
                // Each watch item supplies a name, an address and a data type. The result of
                // FromWatchItems is passed to Compile so the source can use OP_Safe_SW and
                // Pump_Trigger without declaring them.
                var list2 = new System.Collections.Generic.List<WatchItem>();
                var a = new WatchItem();
                a.Name = "OP_Safe_SW";
                a.Address = "M0.0";
                a.DataType = MbDataType.Bool;
                var b = new WatchItem();
                b.Name = "Pump_Trigger";
                b.Address = "M0.2";
                b.DataType = MbDataType.Bool;
                list2.Add(a);
                list2.Add(b);
                var ext = ExternalVars.FromWatchItems(list2);
                var result = StParser.Compile("VARIABLES run : BOOL; END_VARIABLES run := OP_Safe_SW AND Pump_Trigger;", ext);
                if (!result.Success) throw new Exception(FirstError(result));
                // 3 = 2 external + 1 local, so external variables are expected to appear in
                // Program.Vars alongside run.
                if (result.Program.Vars.Count != 3)
                    throw new Exception("变量数应为 3（2 个外部 + 1 个局部），实际 " + result.Program.Vars.Count);
                return "外部变量可按名称引用，变量数正确";
            });

            // 17) 局部声明优先于外部变量
            Check(list, "局部声明优先于外部变量", delegate
            {
                var items = new System.Collections.Generic.List<WatchItem>();
                var a = new WatchItem();
                a.Name = "speed";
                a.Address = "D10";
                a.DataType = MbDataType.Int;
                items.Add(a);
                var ext = ExternalVars.FromWatchItems(items);
                // The source redeclares speed as REAL while the external list gives it as INT at
                // D10. The check expects the local declaration's type to win.
                var r = StParser.Compile("VARIABLES speed : REAL; END_VARIABLES speed := 1.5;", ext);
                if (!r.Success) throw new Exception(FirstError(r));
                LogicVar found = null;
                foreach (var v in r.Program.Vars)
                    if (v.Name == "speed") found = v;
                // found holds the last variable named speed, so if speed appears more than once,
                // it is the last entry that must be REAL.
                if (found == null || found.Type != LogicVarType.Real)
                    throw new Exception("局部声明的 REAL 类型没有覆盖外部变量的 INT 类型");
                return "局部声明的类型优先于外部变量";
            });

            // 18) 空程序
            Check(list, "空程序", delegate
            {
                // An empty string must compile successfully, not report an error, and must produce
                // zero variables and zero statements.
                var r = StParser.Compile("");
                if (!r.Success) throw new Exception(FirstError(r));
                if (r.Program.Vars.Count != 0 || r.Program.Body.Items.Count != 0)
                    throw new Exception("空程序不应产生变量或语句");
                return "空程序解析为空 - 通过";
            });

            // 19) 运行时错误上报
            Check(list, "运行时错误上报", delegate
            {
                // b is never assigned, so the test relies on it starting at 0, which makes 10 / b
                // a division by zero. Step is expected to record the error and return; if it threw
                // instead, Check would report that exception as the failure.
                var rt = BuildRuntime(new PlcMemory(), "VARIABLES a : INT; b : INT; END_VARIABLES a := 10 / b;", 10);
                rt.Step();
                bool on;
                long scan;
                double ms;
                String err;
                rt.GetStatus(out on, out scan, out ms, out err);
                // A null or empty status error counts as not reported, and so does one whose text
                // lacks the character 除.
                if (String.IsNullOrEmpty(err) || err.IndexOf("除", StringComparison.Ordinal) < 0)
                    throw new Exception("除零错误没有被上报：" + err);
                return "除零错误被正确上报";
            });

            // 20) 合法地址解析
            Check(list, "合法地址解析", delegate
            {
                // Covers bit indexes 0 and 7, multi-digit byte numbers, D registers from 0 to 999,
                // and the five-digit numeric forms.
                var labels = new string[] { "M0.0", "M1.7", "M10.1", "I0.0", "I0.1", "Q0.0", "Q1.7", "D1", "D0", "D999", "D200", "D100", "40001", "30001", "10001", "00001" };
                foreach (var lbl in labels)
                {
                    MbAddress addr;
                    string canon;
                    // When TryParse fails, its third out value is put into the failure message
                    // next to the label.
                    if (!MbAddress.TryParse(lbl, out addr, out canon))
                        throw new Exception(lbl + " -> " + canon);
                }
                return labels.Length + " 种合法地址解析正确";
            });

            // 21) 非法地址拒绝
            Check(list, "非法地址拒绝", delegate
            {
                // Covers bit index 8 or 9, non-numeric or missing parts, an unknown prefix, a
                // negative number, extra dots, an empty string and D65536. Every one must make
                // TryParse return false.
                string[] badLabels = new string[] { "M0.8", "M0.abc", "Z0.1", "D65536", "DB", "M", "D", "M-1.0", "I0.9", "Q0.8", "D1.2.3", "M0.", "", "ABC" };
                foreach (var bl in badLabels)
                {
                    MbAddress a;
                    string canon;
                    if (MbAddress.TryParse(bl, out a, out canon))
                        throw new Exception("地址 [" + bl + "] 不该通过解析");
                }
                return badLabels.Length + " 种非法格式均被拒绝";
            });

            // 22) 字内位地址读写
            Check(list, "字内位地址读写", delegate
            {
                var mem = new PlcMemory();
                // 400101.3 must parse as bit 3 inside a 16-bit word rather than as a bit device.
                // The later writes show the test expects it to be bit 3 of the same word as D100.
                var switchAddr = MbAddress.Parse("400101.3");
                if (switchAddr.BitIndex != 3 || switchAddr.IsBitDevice)
                    throw new Exception("字内位地址应保留为 16 位字内的位偏移");
                // The write is checked twice: raw through GetBit on area 3 at the parsed bit
                // address, and through the codec as the text "TRUE".
                MbValueCodec.Write(mem, switchAddr, MbDataType.Bool, 16, false, "TRUE", null);
                if (!mem.GetBit(PlcMemory.AreaHolding, switchAddr.BitAddress)) throw new Exception("通过字内位地址设置 BOOL [TRUE] 失败");
                var readSwitch = MbValueCodec.Read(mem, switchAddr, MbDataType.Bool, 16, false, null);
                if (readSwitch != "TRUE") throw new Exception("BOOL 位读取未返回 [TRUE]：" + readSwitch);
                // D100 is cleared to 0 and then the bit is set again. Bit 3 alone gives 1 << 3 =
                // 8, so any other word value means the bit write disturbed neighbouring bits or
                // missed.
                MbValueCodec.Write(mem, MbAddress.Parse("D100"), MbDataType.Word, 16, false, "0", null);
                MbValueCodec.Write(mem, switchAddr, MbDataType.Bool, 16, false, "TRUE", null);
                var word = mem.GetWord(PlcMemory.AreaHolding, 100);
                if (word != 8) throw new Exception("位写入破坏了同一 16 位字的其他位：" + word);
                return "字内位地址读写正确，不影响同字其他位";
            });

            // 23) WORD / DINT / REAL 端序
            Check(list, "WORD / DINT / REAL 端序", delegate
            {
                var mem = new PlcMemory();
                var intAddr = MbAddress.Parse("D0");
                // 4660 = 16#1234. Big-endian storage puts 16#12 in byte 0 and 16#34 in byte 1 of
                // the area-3 snapshot, where D0 begins.
                MbValueCodec.Write(mem, intAddr, MbDataType.Word, 16, false, "4660", null);
                var raw = mem.Snapshot(PlcMemory.AreaHolding, 0);
                if (raw[0] != 0x12 || raw[1] != 0x34) throw new Exception("WORD 未按大端序写入：" + raw[0].ToString("X2") + " " + raw[1].ToString("X2"));
                if (MbValueCodec.Read(mem, intAddr, MbDataType.Word, 16, false, null) != "4660") throw new Exception("WORD 读取不正确");

                // 16909060 = 16#01020304. D10 starts at byte 20 (two bytes per register), and
                // bytes 1, 2, 3, 4 are expected in order at 20..23: high word first, with each
                // word big-endian.
                MbValueCodec.Write(mem, MbAddress.Parse("D10"), MbDataType.DInt, 16, false, "16909060", null);
                raw = mem.Snapshot(PlcMemory.AreaHolding, 0);
                if (raw[20] != 1 || raw[21] != 2 || raw[22] != 3 || raw[23] != 4)
                    throw new Exception("双字端序计算不正确");
                if (MbValueCodec.Read(mem, MbAddress.Parse("D10"), MbDataType.DInt, 16, false, null) != "16909060")
                    throw new Exception("DINT 读取不正确");

                // REAL is checked only by a round-trip through GetFloat within 0.0001, not by its
                // raw byte order.
                MbValueCodec.Write(mem, MbAddress.Parse("D20"), MbDataType.Real, 16, false, "12.5", null);
                var f = mem.GetFloat(PlcMemory.AreaHolding, 20);
                if (Math.Abs(f - 12.5f) > 0.0001f) throw new Exception("REAL 写入后读取不正确：" + f);
                return "WORD / DINT / REAL 端序与往返读写正确";
            });

            // 24) LREAL 读写
            Check(list, "LREAL 读写", delegate
            {
                var mem = new PlcMemory();
                var lrealAddr = MbAddress.Parse("D2280");
                MbValueCodec.Write(mem, lrealAddr, MbDataType.LReal, 16, false, "123.456", null);
                var bytes = new byte[8];
                // Reads 8 * 8 = 64 bits from D2280's bit address into 8 bytes, which the test
                // expects to be big-endian.
                mem.Read(PlcMemory.AreaHolding, 0, lrealAddr.BitAddress, 8 * 8, bytes);
                var reversed = new byte[8];
                for (var i = 0; i < 8; i++) reversed[i] = bytes[7 - i];
                var d = BitConverter.ToDouble(reversed, 0);
                if (Math.Abs(d - 123.456) > 0.0001) throw new Exception("LREAL 解码不正确：" + d);

                // The rendered text only has to contain 123.456; extra digits or surrounding
                // formatting are accepted.
                var rendered = MbValueCodec.Read(mem, lrealAddr, MbDataType.LReal, 16, false, null);
                if (rendered.IndexOf("123.456", StringComparison.Ordinal) < 0) throw new Exception("LRealDisplay 丢了值：" + rendered);
                return "LREAL 字节序与显示均正确";
            });

            // 25) STRING / WSTRING 读写
            Check(list, "STRING / WSTRING 读写", delegate
            {
                var mem = new PlcMemory();
                var stAddr = MbAddress.Parse("D2400");
                // Chinese text is written with no encoding argument, so this checks that the
                // codec's default handling round-trips non-ASCII characters.
                MbValueCodec.Write(mem, stAddr, MbDataType.String, 8, false, "你好", null);
                var back = MbValueCodec.Read(mem, stAddr, MbDataType.String, 8, false, null);
                if (back != "你好") throw new Exception("STRING [你好] 往返失败：" + back);
                // With the wide flag set, D50 starts at byte 100 and each character is expected as
                // two bytes, low byte first: 'A', 0, 'B', 0.
                MbValueCodec.Write(mem, MbAddress.Parse("D50"), MbDataType.String, 8, true, "AB", null);
                var raw = mem.Snapshot(PlcMemory.AreaHolding, 0);
                if (raw[100] != 'A' || raw[101] != 0 || raw[102] != 'B' || raw[103] != 0) throw new Exception("WSTRING 写入顺序不正确");
                var wback = MbValueCodec.Read(mem, MbAddress.Parse("D50"), MbDataType.String, 8, true, null);
                if (wback != "AB") throw new Exception("WSTRING 往返失败：" + wback);
                return "STRING / WSTRING 往返读写正确";
            });

            // 26) 自定义编码应原样往返
            Check(list, "自定义字符串编码", delegate
            {
                // The same parsed encoding is passed to both Write and Read; the round-trip
                // depends on both sides using it.
                var ascii = MbValueCodec.ParseStringEncoding("ASCII");
                var mem2 = new PlcMemory();
                var asciiAddr = MbAddress.Parse("D2500");
                MbValueCodec.Write(mem2, asciiAddr, MbDataType.String, 8, false, "HA", ascii);
                var rb = MbValueCodec.Read(mem2, asciiAddr, MbDataType.String, 8, false, ascii);
                if (rb != "HA") throw new Exception("ASCII 往返失败：" + rb);
                return "ASCII 编码往返正确";
            });

            // 27) 各存储区互相独立，服务端共享同一内存
            Check(list, "存储区互相独立", delegate
            {
                var mem = new PlcMemory();
                // Writes word 0 of area 3 and bit 0 of area 2, then checks that word 0 of area 4
                // and bit 0 of area 1 stay untouched. This shows each area index addresses
                // separate storage.
                mem.SetWord(PlcMemory.AreaHolding, 0, 4660);
                mem.SetBit(PlcMemory.AreaDiscrete, 0, true);
                if (mem.GetWord(PlcMemory.AreaInput, 0) != 0) throw new Exception("写保持寄存器不应影响输入寄存器");
                if (!mem.GetBit(PlcMemory.AreaDiscrete, 0)) throw new Exception("离散输入位写入失败");
                if (mem.GetBit(PlcMemory.AreaCoil, 0)) throw new Exception("写离散输入不应影响线圈");
                // The server must hold the very PlcMemory instance passed in (ReferenceEquals), so
                // its write of 22136 is visible through the original reference.
                var server = new MbDeviceServer(mem);
                if (!ReferenceEquals(server.Memory, mem)) throw new Exception("服务端没有使用传入的内存");
                server.Memory.SetWord(PlcMemory.AreaHolding, 0, 22136);
                if (mem.GetWord(PlcMemory.AreaHolding, 0) != 22136) throw new Exception("服务端写入没有反映到共享内存");
                return "各区独立，服务端与界面共享同一内存";
            });

            // 28) 磁盘配置只含程序设置，不含工程数据
            Check(list, "配置文件不含工程数据", delegate
            {
                // Every project-level field gets a recognisable value, so any of them leaking into
                // ToDiskJson would show up in the search below.
                var cfg = AppConfig.CreateDefault();
                cfg.Port = 502;
                cfg.CpuIndex = 2;
                cfg.WatchItems = new List<WatchItem>();
                var item = new WatchItem();
                item.Name = "flow";
                item.Address = "D100";
                item.DataType = MbDataType.Real;
                cfg.WatchItems.Add(item);
                cfg.Rules = new List<SimRule>();
                cfg.LogicSource = "a := b + 1;";
                cfg.LadderJson = "{}";
                cfg.DbNumber = 1;
                cfg.DbOffset = 20;
                var json = cfg.ToDiskJson();
                foreach (var key in new string[] { "WatchItems", "Rules", "LogicSource", "LadderJson", "CpuIndex", "DbNumber", "DbOffset", "Address", "DataType", "flow", "D100", "a := b + 1" })
                {
                    // The search is case-insensitive and runs over the whole JSON text, so even a
                    // setting key that merely contains one of these words fails the check.
                    if (json.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                        throw new Exception("配置文件不应包含工程数据：" + key);
                }
                // Parse must take AutoRefresh and MaxLogLines from the text but drop WatchItems
                // and LogicSource.
                var parsed = AppConfig.Parse("{\"AutoRefresh\":false,\"MaxLogLines\":999,\"WatchItems\":[{\"Name\":\"x\",\"Address\":\"D0\"}],\"LogicSource\":\"x := 1;\"}");
                if (parsed.AutoRefresh) throw new Exception("AutoRefresh 应为 FALSE");
                if (parsed.MaxLogLines != 999) throw new Exception("MaxLogLines 应为 999");
                // WatchItems is expected to be an empty list after parsing, not null.
                if (parsed.WatchItems == null || parsed.WatchItems.Count != 0) throw new Exception("读取配置时不应载入监控变量");
                if (!string.IsNullOrEmpty(parsed.LogicSource)) throw new Exception("读取配置时不应载入 ST 程序");
                return json.Length + " 字节的配置文件不含工程数据";
            });

            // 29) 默认工程
            Check(list, "默认工程", delegate
            {
                var project = ProjectStore.CreateDefault("Demo");
                // An empty file name is passed in. After normalising, the default project must
                // have no watch items, rules or program text, and must keep port 502.
                ProjectStore.Normalize(project, "");
                if (project.WatchItems.Count != 0 || project.Rules.Count != 0)
                    throw new Exception("默认工程不应包含监控变量或规则");
                if (!string.IsNullOrEmpty(project.LogicSource) || !string.IsNullOrEmpty(project.LadderJson))
                    throw new Exception("默认工程不应包含程序");
                if (project.Port != 502 || project.Format != "mbsim-project")
                    throw new Exception("默认工程的端口或格式不正确");
                return "默认工程格式 " + project.Format + "，端口 502";
            });

            // 30) 占位工程名按文件名修正
            Check(list, "占位工程名按文件名修正", delegate
            {
                if (!ProjectStore.IsPlaceholderName("未命名工程"))
                    throw new Exception("未命名工程应视为占位名");
                var project = ProjectStore.CreateDefault("未命名工程");
                // The name from CreateDefault is a placeholder, so Normalize replaces it with the
                // file name without extension: Pump.mbproj gives Pump.
                ProjectStore.Normalize(project, Path.GetFileNameWithoutExtension("Pump.mbproj"));
                if (project.Name != "Pump")
                    throw new Exception("占位名应改为文件名，实际 " + project.Name);
                return "占位工程名按文件名修正 - 通过";
            });

            // 31) 空梯形图编译
            Check(list, "空梯形图编译", delegate
            {
                // Three shapes of empty ladder input must each load as a non-null project: an
                // empty string, an empty object, and an object with an empty Rungs array.
                var empty = LsProject.FromJson("");
                var blank = LsProject.FromJson("{}");
                var noRungs = LsProject.FromJson("{\"Rungs\":[]}");
                if (empty == null || blank == null || noRungs == null)
                    throw new Exception("空梯形图读取结果为 null");
                foreach (var p in new LsProject[] { empty, blank, noRungs })
                {
                    // Each project is compiled with a null second argument and must succeed with
                    // an empty body.
                    var r = LsCompiler.Compile(p, null);
                    if (!r.Success) throw new Exception("空梯形图编译失败：" + FirstError(r));
                    if (r.Program.Body.Items.Count != 0)
                        throw new Exception("空梯形图不应产生语句，实际 " + r.Program.Body.Items.Count);
                }
                return "三种空梯形图均编译为空程序";
            });

            // 32) 代码补全列表
            Check(list, "代码补全列表", delegate
            {
                // At least 30 items are required. Each Query with a limit of 10 must find an
                // address (D10), a function block (TON), the declared variable by the prefix "spe"
                // and a conversion function by the prefix "REAL_TO".
                var items = StCompletion.Build(null, "VARIABLES speed AT D10 : REAL; t1 : TON; END_VARIABLES");
                if (items.Count < 30) throw new Exception("补全项过少：" + items.Count);
                if (StCompletion.Query(items, "D10", 10).Count == 0) throw new Exception("补全中找不到地址 D10");
                if (StCompletion.Query(items, "TON", 10).Count == 0) throw new Exception("补全中找不到功能块 TON");
                if (StCompletion.Query(items, "spe", 10).Count == 0) throw new Exception("补全中找不到已声明变量 speed");
                if (StCompletion.Query(items, "REAL_TO", 10).Count == 0) throw new Exception("补全中找不到类型转换函数");
                return items.Count + " 个补全项，地址 / 功能块 / 变量 / 函数均可检索";
            });

            // 33) 补全上下文识别
            Check(list, "补全上下文识别", delegate
            {
                int start;
                // Offsets count from 0: "400101.3" spans 9 to 16, and 17 is the ';' just after it.
                // A caret at the word's end must yield the whole word, dot included, with start 9.
                var word = StCompletion.CurrentWord("a := b + 400101.3;", 17, out start);
                if (word != "400101.3" || start != 9)
                    throw new Exception("当前词识别错误：[" + word + "] 起点 " + start);
                // Each probe sits inside its construct: 5 is in the text after //, 4 is inside the
                // quotes and 6 is inside (* *). Position 8 of the plain code, the space before 1,
                // must return false.
                if (!StCompletion.IsInCommentOrString("// abc", 5)) throw new Exception("行注释未识别");
                if (!StCompletion.IsInCommentOrString("'hello'", 4)) throw new Exception("字符串未识别");
                if (!StCompletion.IsInCommentOrString("(* comment *)", 6)) throw new Exception("块注释未识别");
                if (StCompletion.IsInCommentOrString("a := b + 1;", 8)) throw new Exception("普通代码被误认为注释");
                return "当前词、注释与字符串识别正确";
            });

            // 34) PLC 型号配置
            Check(list, "PLC 型号配置", delegate
            {
                // Exactly four profiles are required. Element 3 of the Compact limits must be
                // positive, and the Full value must exceed it. Index 3 must map to Full.
                if (MbProfile.AllNames.Length != 4) throw new Exception("PLC 型号数量应为 4");
                var compact = MbProfile.DeviceLimits(SimPlcType.Compact);
                var full = MbProfile.DeviceLimits(SimPlcType.Full);
                if (compact[3] <= 0 || full[3] <= compact[3]) throw new Exception("完整型的寄存器容量应大于紧凑型");
                if (MbProfile.FromIndex(3) != SimPlcType.Full) throw new Exception("索引 3 应对应完整型");
                return "4 种型号，容量与索引均正确";
            });

            return list.ToArray();
        }

        // ---------- 私有辅助方法 ----------

        [MethodImpl(MethodImplOptions.NoInlining)]
        static PlcRuntime BuildRuntime(PlcMemory mem, string src, int scanMs)
        {
            // Compiles the source and attaches the program to a new runtime on the caller's
            // memory, so the check reads and writes the same PlcMemory the program scans. A
            // compile error throws with the first error and fails the surrounding check.
            var r = StParser.Compile(src);
            if (!r.Success) throw new Exception("解析失败：" + FirstError(r));
            var rt = new PlcRuntime(mem) { ScanIntervalMs = scanMs };
            rt.SetProgram(r.Program);
            return rt;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static string FirstError(LogicCompileResult r)
        {
            // Produces text for exception messages: a fixed note for a null result or an empty or
            // missing error list, otherwise the first error's ToString.
            if (r == null) return "返回了 null";
            if (r.Errors == null || r.Errors.Count == 0) return "无错误信息";
            return r.Errors[0].ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void EnsureNoRuntimeError(PlcRuntime rt)
        {
            bool on;
            long scan;
            double a;
            String err;
            // Only the error text from GetStatus is used. A non-empty one becomes an exception, so
            // callers place this after their value checks and a runtime error fails the check with
            // the runtime's message.
            rt.GetStatus(out on, out scan, out a, out err);
            if (!String.IsNullOrEmpty(err)) throw new Exception("运行时错误：" + err);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void SetBool(PlcMemory mem, string addr, bool value)
        {
            // Booleans are written as the text TRUE or FALSE through the codec, with the same
            // fixed arguments GetBool reads with.
            MbValueCodec.Write(mem, MbAddress.Parse(addr), MbDataType.Bool, 16, false, value ? "TRUE" : "FALSE", null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool GetBool(PlcMemory mem, string addr)
        {
            // Only the exact text TRUE counts as set; any other rendering reads as FALSE.
            return MbValueCodec.Read(mem, MbAddress.Parse(addr), MbDataType.Bool, 16, false, null) == "TRUE";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void SetReal(PlcMemory mem, string addr, double value)
        {
            // The "R" format with the invariant culture gives text that parses back to the same
            // double and always uses '.' as the separator.
            MbValueCodec.Write(mem, MbAddress.Parse(addr), MbDataType.Real, 16, false, value.ToString("R", Inv), null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int GetInt(PlcMemory mem, string addr)
        {
            int a;
            // Text that does not parse as an integer returns 0 instead of throwing, so a bad read
            // surfaces as a value mismatch with actual 0.
            if (!int.TryParse(MbValueCodec.Read(mem, MbAddress.Parse(addr), MbDataType.Int, 16, false, null), NumberStyles.Integer, Inv, out a)) return 0;
            return a;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Check(List<SelfTestItem> list, string name, Func<string> action)
        {
            // Any exception from the delegate, including one thrown by the helpers, becomes a
            // failed item carrying its message. A normal return becomes a passed item with the
            // returned summary, so one broken check never stops RunAll.
            try { string summary = action.Invoke(); list.Add(new SelfTestItem(name, true, summary)); }
            catch (Exception ex) { list.Add(new SelfTestItem(name, false, ex.Message)); }
        }
    }
}
