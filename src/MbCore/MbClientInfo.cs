/*
 * Tracks one connected client: when it connected, when it last sent something, its last frame type
 * and point count, and how many requests it made. Touch updates all of these once per request, and
 * DurationText renders the time since ConnectedAt.
 */
using System;

namespace zenrelin.MbCore
{
    /// <summary>
    /// 一个在线的 PC 模拟器客户端。
    /// </summary>
    public sealed class MbClientInfo
    {
        private long _requestCount;

        public int Id { get; set; }
        public string Remote { get; set; }
        public DateTime ConnectedAt { get; set; }
        public DateTime LastActiveAt { get; set; }
        public string FrameType { get; set; }
        public int MaxPoints { get; set; }
        public string State { get; set; }
        public long RequestCount { get { return _requestCount; } }

        internal void Touch(string frameType, int maxPoints)
        {
            _requestCount++;
            LastActiveAt = DateTime.Now;
            FrameType = frameType;
            MaxPoints = maxPoints;
        }

        public string DurationText
        {
            get
            {
                TimeSpan d = DateTime.Now - ConnectedAt;
                // A ConnectedAt later than now is clamped to 00:00:00, and hours are not wrapped
                // at 24, so 26 h 5 min 3 s shows as 26:05:03.
                if (d.TotalSeconds < 0) d = TimeSpan.Zero;
                return string.Format("{0:D2}:{1:D2}:{2:D2}", (int)d.TotalHours, d.Minutes, d.Seconds);
            }
        }
    }
}
