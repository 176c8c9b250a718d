/*
 * Declares two attributes for properties and fields, each allowed once per member and inherited.
 * The first carries a serialized name plus null-value and default-value handling settings; the
 * second only marks a member to be skipped.
 */
namespace zenrelin.ModbusSimulator
{
    using System;

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    internal sealed class JsonPropertyAttribute : Attribute
    {
        private string name;
        private NullValueHandling nullValueHandling;
        private DefaultValueHandling defaultValueHandling;
        public JsonPropertyAttribute() { }
        public JsonPropertyAttribute(string name) { this.name = name; }
        public string Name { get { return name; } set { name = value; } }
        public NullValueHandling NullValueHandling { get { return nullValueHandling; } set { nullValueHandling = value; } }
        public DefaultValueHandling DefaultValueHandling { get { return defaultValueHandling; } set { defaultValueHandling = value; } }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    internal sealed class JsonIgnoreAttribute : Attribute { }
}
