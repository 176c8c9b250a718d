/*
 * Defines the contact and output block type strings as fixed arrays and classifies a type string
 * by exact, case-sensitive comparison against string table entries. Name maps each of the
 * seventeen listed types to display text, and the Is* predicates sort types into groups such as
 * timers, math blocks and boxes. MathOp and IlMathOp turn the four arithmetic types into operator
 * text. NormalizeOp and DefaultPreset supply the defaults that the LsItem and LsOutput factories
 * rely on. The parsing helpers read numbers in invariant culture and on/off words
 * case-insensitively, and they count an empty operand as an on constant with value 1.
 */
using System; // 基础类型与异常
using System.Globalization; // 数字解析的文化信息
using vJiGl01UUJfXfNWas3; // 字符串表

namespace zenrelin.ModbusSimulator
{
    // 接点类型与异步梯形图的通用词表
    internal static class LsTypes
    {
        // 接点类型
        public static readonly string[] Items = new string[] { // 触点类型列表
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8638), // 常开
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8646), // 常闭
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8654), // 连线
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(2096), // 上升沿
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(2112), // 下降沿
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8690) // 比较
        };
        /// <summary>
        /// Eleven output block types, and IsOutput accepts exactly these: it compares the first six
        /// directly and reaches the last five through IsMath.
        /// </summary>
        public static readonly string[] Outputs = new string[] { // 功能块类型列表
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8666), // 线圈
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8700), // 置位
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8710), // 复位
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(2066), // 定时器
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(2076), // 定时器
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(2086), // 计数器
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8678), // 计算
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8720), // 加法
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8730), // 减法
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8740), // 乘法
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(8750) // 除法
        };
        /// <summary>
        /// Comparison operators accepted by NormalizeOp; the first entry is the fallback for empty
        /// or unknown operators, and LsItem also uses it as its default Op.
        /// </summary>
        public static readonly string[] CmpOps = new string[] { // 比较运算符
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(2938), // =
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(1406), // <>
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(2932), // >
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(1390), // >=
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(1398), // <
            DyyVDbaRvM1YfIq9il.KX0HrYNeb(2944) // <=
        };
        // 单个类型的别名
        public static readonly string Con = DyyVDbaRvM1YfIq9il.KX0HrYNeb(8638); // 常开
        public static readonly string Ni = DyyVDbaRvM1YfIq9il.KX0HrYNeb(8646); // 常闭
        public static readonly string Nop = DyyVDbaRvM1YfIq9il.KX0HrYNeb(8654); // 连线
        public static readonly string Pd = DyyVDbaRvM1YfIq9il.KX0HrYNeb(2096); // 上升沿
        public static readonly string OT = DyyVDbaRvM1YfIq9il.KX0HrYNeb(8666); // 线圈
        public static readonly string OSet = DyyVDbaRvM1YfIq9il.KX0HrYNeb(8700); // 置位
        public static readonly string ORst = DyyVDbaRvM1YfIq9il.KX0HrYNeb(8710); // 复位
        public static readonly string OTon = DyyVDbaRvM1YfIq9il.KX0HrYNeb(2066); // 定时器
        public static readonly string OTf = DyyVDbaRvM1YfIq9il.KX0HrYNeb(2076); // 定时器
        public static readonly string OCtu = DyyVDbaRvM1YfIq9il.KX0HrYNeb(2086); // 计数器
        public static readonly string OPut = DyyVDbaRvM1YfIq9il.KX0HrYNeb(8678); // 计算
        public static readonly string OEq = DyyVDbaRvM1YfIq9il.KX0HrYNeb(2938); // =
        public static readonly string SNode = DyyVDbaRvM1YfIq9il.KX0HrYNeb(9064); // 串联
        public static readonly string SParA = DyyVDbaRvM1YfIq9il.KX0HrYNeb(9080); // 并联

        // 类型的显示名称
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static string Name(string t) // 类型的显示名称
        {
            // The six contact types are checked first, then the eleven output types; a string
            // found in neither array falls through to the last line.
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8638)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8760); } // 常开
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8646)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8772); } // 常闭
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8654)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8784); } // 连线
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2096)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8802); } // 上升沿
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2112)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8816); } // 下降沿
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8690)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8830); } // 比较
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8666)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8842); } // 线圈
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8678)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8914); } // 计算
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8700)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8850); } // 置位
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8710)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8858); } // 复位
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2066)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8866); } // 定时器
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2076)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8884); } // 定时器
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2086)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8902); } // 计数器
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8720)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8932); } // 加法
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8730)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8948); } // 减法
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8740)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8964); } // 乘法
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8750)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8980); } // 除法
            // An unknown type is shown as its raw string, and null becomes empty so the result can
            // be drawn without a null check.
            return t ?? ""; // 未知类型:原样
        }

        // 是否定时器
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsTimer(string t) // 是不是定时器
        {
            // Two distinct type strings count as timers: the fourth and fifth entries of Outputs.
            return t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2066) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2076); // 定时器
        }

        // 是否计数器
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsCounter(string t) // 是不是计数器
        {
            return t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2086); // 计数器
        }

        // 是否沿检测
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsEdge(string t) // 是不是沿检测
        {
            // Matches the fourth and fifth entries of Items.
            return t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2096) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2112); // 上升沿或下降沿
        }

        // 是否比较
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsCompare(string t) // 是不是比较
        {
            return t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8690); // 比较
        }

        // 是否运算框
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsMath(string t) // 是不是运算框
        {
            // The free calculation type plus the four arithmetic types; IsOutput and IsBox both
            // depend on this grouping.
            return t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8678) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8720) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8730) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8740) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8750); // 计算/加/减/乘/除
        }

        // 运算符号
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static string MathOp(string t) // 运算符号
        {
            // Only the four arithmetic types map to a fixed operator symbol.
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8720)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(2950); } // 加
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8730)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(1030); } // 减
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8740)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(2956); } // 乘
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8750)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(2962); } // 除
            // The free calculation type and every non-math type get the same empty text, so this
            // value alone cannot tell them apart.
            return ""; // 计算:自由写
        }
        // IL 指令的运算符号
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static string IlMathOp(string t) // IL运算符
        {
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8720)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(8996); } // 加法
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8730)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(9004); } // 减法
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8740)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(9012); } // 乘法
            if (t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8750)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(9020); } // 除法
            // Unlike MathOp, any type other than the four arithmetic ones, including non-math
            // types, gets one shared fallback text instead of an empty string.
            return DyyVDbaRvM1YfIq9il.KX0HrYNeb(9028); // 计算
        }
        // 运算框(定时器/计数器/运算)
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsBox(string t) // 是不是运算框
        {
            // Box-shaped blocks are the two timers, the counter and all five math types; the first
            // three entries of Outputs are not boxes.
            return IsTimer(t) || IsCounter(t) || IsMath(t); // 任一都算
        }
        // 规范运算符
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static string NormalizeOp(string op) // 规范运算符
        {
            // Null or empty falls back to CmpOps[0].
            if (string.IsNullOrEmpty(op)) { return DyyVDbaRvM1YfIq9il.KX0HrYNeb(2938); } // 空:=
            for (int i = 0; i < CmpOps.Length; i++) // 逐个比对
            {
                // The match is ordinal, so an operator padded with spaces is not found and falls
                // through to the fallback.
                if (CmpOps[i] == op) { return op; } // 在表内即原样
            }
            // An unlisted operator becomes CmpOps[0] instead of failing, so Cmp always stores a
            // listed operator.
            return DyyVDbaRvM1YfIq9il.KX0HrYNeb(2938); // 非法:= 兜底
        }
        // 是不是数值(如1250)
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsNumber(string a) // 判数(数值常量)
        {
            if (string.IsNullOrEmpty(a)) { return false; } // 空否
            // The input is trimmed, then parsed with Float style in invariant culture: "1250"
            // passes, " 1.5e3 " passes as 1500, and "1,5" fails because neither thousands
            // separators nor a comma decimal point are allowed. NaN and Infinity are names, not numbers.
            double z; return TryNumber(a, out z); // 数值
        } // 判定完毕

        // 是不是数值常量(开/关/数)
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsLiteral(string a) // 判字面常量
        {
            // Returns true for on/off words and for numbers, and also for an empty or null
            // operand, because TryConst treats an empty operand as on.
            return IsConst(a) || IsNumber(a); // 常量或数值
        } // 判定完毕
        // 数值(取数值)
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool TryNumber(string a, out double v) // 取数值
        {
            // v stays 0 on every failure, including null or empty input, because TryParse also
            // writes 0 when it fails.
            v = 0; // 缺省0
            if (string.IsNullOrEmpty(a)) { return false; } // 空否
            if (!double.TryParse(a.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v)) { v = 0; return false; } // 数值
            return true; // 有限数值
        } // 取数完毕
        // 默认预设
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static int DefaultPreset(string t) // 默认预设
        {
            // The counter type gets 5; every other string gets 1000, including null and types that
            // are not timers.
            return t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2086) ? 5 : 1000; // 计数器缺省5,其余1000
        } // 预设完毕
        // 是否元件
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsItem(string t) // 是否元件
        {
            // True for exactly the six entries of Items.
            return t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8638) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8646) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8654) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2096) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2112) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8690); // 元件
        } // 判定完毕
        // 是否输出
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsOutput(string t) // 是否输出
        {
            // Together with IsMath, this covers all eleven entries of Outputs and nothing else.
            return t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8666) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8700) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(8710) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2066) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2076) || t == DyyVDbaRvM1YfIq9il.KX0HrYNeb(2086) || IsMath(t); // 输出
        } // 判定完毕
        // 取接点值(常量接入运算,开=1/关=0)
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool TryConst(string a, out double v) // 取接点值
        {
            v = 0; // 缺省0
            // An empty or null operand counts as a closed contact with value 1, so IsConst and
            // IsLiteral are also true for it.
            if (string.IsNullOrEmpty(a)) { v = 1; return true; } // 空视作导通
            // Trimming and invariant upper-casing make the word match case-insensitive: a
            // lower-case spelling with surrounding spaces matches the same as its upper-case form.
            string s = a.Trim().ToUpperInvariant(); // 规范
            // Four words give 1.
            if (s == DyyVDbaRvM1YfIq9il.KX0HrYNeb(1036) || s == DyyVDbaRvM1YfIq9il.KX0HrYNeb(1042) || s == DyyVDbaRvM1YfIq9il.KX0HrYNeb(1292) || s == DyyVDbaRvM1YfIq9il.KX0HrYNeb(9042)) { v = 1; return true; } // 开
            // Three words give 0.
            if (s == DyyVDbaRvM1YfIq9il.KX0HrYNeb(1004) || s == DyyVDbaRvM1YfIq9il.KX0HrYNeb(9054) || s == DyyVDbaRvM1YfIq9il.KX0HrYNeb(1278)) { v = 0; return true; } // 关
            // Anything else returns false with v still 0, numbers included; numbers are read by
            // TryNumber instead.
            return false; // 非常量
        } // 取值完毕
        // 是不是开关常量
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static bool IsConst(string a) // 判常量
        {
            // The parsed value is discarded; only whether TryConst recognised the operand matters.
            double v; return TryConst(a, out v); // 常量
        } // 判定完毕

    } // LsTypes 结束
} // 命名空间结束
