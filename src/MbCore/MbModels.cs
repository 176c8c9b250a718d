/*
 * Plain data holders with public fields: one carries the decoded fields of a request together with
 * its response status, the other the simulated CPU's model text and run flag, with the mode text
 * computed from that flag rather than stored.
 */
namespace zenrelin.MbCore
{
    /// <summary>请求报文解析结果。</summary>
    public sealed class MbRequestInfo
    {
        /// <summary>功能名称。</summary>
        public string Function = "";
        /// <summary>格式化地址串。</summary>
        public string Address = "";
        /// <summary>请求涉及的点数。</summary>
        public int Points;
        /// <summary>响应结束代码。</summary>
        public ushort EndCode;
        /// <summary>是否为错误响应。</summary>
        public bool IsError;

        // 用于命令执行的原始参数
        /// <summary>存储区代码。</summary>
        public byte AreaCode;
        /// <summary>起始字地址。</summary>
        public int WordAddress;
        /// <summary>位索引。</summary>
        public int BitIndex;
        /// <summary>是否为读请求。</summary>
        public bool IsRead;
    }

    /// <summary>仿真CPU状态（内存中，不落盘）。</summary>
    public sealed class MbCpuState
    {
        /// <summary>型号文本。</summary>
        public string ModelText;

        /// <summary>运行/停止：true运行；false停止。</summary>
        public bool IsRunning;

        /// <summary>当前模式文本（按<see cref="IsRunning"/>派生）：
        /// 运行时为 MONITOR；停止时为 STOP。</summary>
        public string ModeText { get { return IsRunning ? "MONITOR" : "STOP"; } }

        /// <summary>初始化默认状态（运行、型号NX702-1600）。</summary>
        public MbCpuState()
        {
            ModelText = "NX702-1600";
            // A new state starts running, so ModeText reads MONITOR until IsRunning is set to
            // false.
            IsRunning = true;
        }
    }
}
