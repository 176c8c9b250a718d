/*
 * Plain data holder for one logged packet: when and from where it came, its direction, function,
 * address, length, a decoded detail text, its hex dump and whether it was an error.
 */
using System;

namespace zenrelin.MbCore
{
    /// <summary>
    /// 一条报文记录/解码详情（仿真器只有客户端上行报文，没有"采集"列）。
    /// </summary>
    public sealed class MbPacketRecord
    {
        public long Index { get; set; }
        public DateTime Time { get; set; }
        public string Direction { get; set; }   // 上行 / 下行
        public string Remote { get; set; }
        public string Function { get; set; }
        public string Address { get; set; }
        public int Length { get; set; }
        public string Detail { get; set; }
        public string Hex { get; set; }
        public bool IsError { get; set; }
    }
}
