/*
 * Describes one memory device: its names and aliases, word and bit codes, capacity, index and
 * description.
 */
namespace zenrelin.MbCore
{
    using System;

    public sealed class MbDeviceInfo
    {
        public string Name = string.Empty;
        public string[] Aliases;
        public byte WordCode;
        public byte BitCode;
        public int Capacity;
        public int Index;
        public string Description = string.Empty;
    }
}
