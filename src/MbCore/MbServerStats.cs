/*
 * Holds running totals for the simulated server: requests, reads, writes, failures, control and
 * other frames, and bytes in and out. Code in the assembly raises them through the internal Add
 * methods, and anyone can read them through the getters. Reset zeroes every counter in one
 * statement. The increments are plain ++ and += on long fields.
 */
namespace zenrelin.MbCore
{
    /// <summary>
    /// 运行计数。仿真器不采集时间戳，这些只是统计数。
    /// </summary>
    public sealed class MbServerStats
    {
        private long _requests;
        private long _reads;
        private long _writes;
        private long _errors;
        private long _bytesIn;
        private long _bytesOut;
        private long _controls;
        private long _others;

        public long TotalRequests { get { return _requests; } }
        public long ReadRequests  { get { return _reads; } }
        public long WriteRequests { get { return _writes; } }

        public long FailedRequests { get { return _errors; } }

        public long BytesIn  { get { return _bytesIn; } }
        public long BytesOut { get { return _bytesOut; } }

        public long ControlCount { get { return _controls; } }
        public long OtherCount   { get { return _others; } }

        internal void AddRequest() { _requests++; }
        internal void AddRead()    { _reads++; }
        internal void AddWrite()   { _writes++; }
        internal void AddError()   { _errors++; }
        internal void AddControl() { _controls++; }
        internal void AddOther()   { _others++; }

        internal void AddBytes(int inbound, int outbound)
        {
            _bytesIn += inbound;
            // Inbound bytes are always added as given, but outbound only when positive, so an
            // outbound value of 0 or less leaves BytesOut unchanged.
            if (outbound > 0) _bytesOut += outbound;
        }

        public void Reset()
        {
            _requests = _reads = _writes = _errors = _bytesIn = _bytesOut = _controls = _others = 0;
        }
    }
}
