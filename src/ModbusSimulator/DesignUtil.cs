/*
 * Decides whether the code runs under a visual designer rather than as the program itself.
 * IsDesignTime returns true at once when ForceDesignMode is set. Otherwise it passes the licensing
 * usage mode, the current process name and the entry assembly to Classify, a pure function that
 * can be tested with any combination.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 设计时判定：窗体被 IDE 设计器/预览实例化时，用于跳过构造函数中的
    /// 弹窗、计时器等副作用。
    /// </summary>
    internal static class DesignUtil
    {
        // 强制设计模式标志；为 true 时直接视为设计时。
        internal static bool ForceDesignMode;

        /// <summary>true = IDE 设计时（禁止弹窗/计时器/重量副作用）。</summary>
        public static bool IsDesignTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (ForceDesignMode) return true;
                return Classify(
                    LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Designtime,
                    System.Diagnostics.Process.GetCurrentProcess().ProcessName,
                    Assembly.GetEntryAssembly());
            }
        }

        /// <summary>纯判定函数（便于自检测试各组合）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Classify(bool licenseDesigntime, string hostProcess, Assembly entry)
        {
            // The checks run in order. A designtime licensing context wins even inside a devenv
            // process, then a devenv host gives false, then running as the entry assembly gives
            // false. For example, host "Foo" with a null entry assembly gives true.
            if (licenseDesigntime) return true;                                                  // 标准 IDE 设计器
            if (hostProcess != null && hostProcess.IndexOf("devenv", StringComparison.OrdinalIgnoreCase) >= 0) return false; // 宿主进程为 devenv → 不按设计时处理
            if (entry != null && entry == typeof(DesignUtil).Assembly) return false;            // 本程序作为入口程序集运行
            return true;                                                                         // 被其它宿主进程加载
        }
    }
}
