namespace zenrelin.ModbusSimulator
{
    /// <summary>Name of the string encoding a new project or configuration starts with.</summary>
    internal static class McString
    {
        public const string Default = "GB2312";
    }
}
