/*
 * Wraps the dictionary tree from JsonReaderUtil.Parse in a small read-only lookup API.
 * JObject.Parse checks that the root is an object, its indexer hands back JToken wrappers, and
 * JToken turns any scalar node into text. A missing key and a JSON null stay distinct: the first
 * gives a null JToken reference, the second a JToken whose IsNull is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 节点包装：按文本取值，空节点返回 null。
    /// </summary>
    internal sealed class JToken
    {
        private readonly object _node;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal JToken(object node)
        {
            _node = node;
        }

        public bool IsNull
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _node == null; }
        }

        /// <summary>String / Number 都能取文本。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ToText()
        {
            if (_node == null)
            {
                return null;
            }

            if (_node is string)
            {
                return (string)_node;
            }

            JsonNumber jn = _node as JsonNumber;
            if (jn != null)
            {
                // Numbers return their raw literal text, so 1.50 stays "1.50" rather than being
                // reformatted.
                return jn.Raw;
            }

            // Other nodes, such as bools, use invariant formatting and give "True" or "False".
            return Convert.ToString(_node, CultureInfo.InvariantCulture);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static explicit operator string(JToken t)
        {
            // A null token, as the indexer returns for a missing key, casts to null, so
            // (string)obj["k"] is null both for a missing key and for a JSON null.
            return t == null ? null : t.ToText();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            return ToText();
        }
    }

    /// <summary>
    /// 最小化的 JSON 对象视图：提供 JObject.Parse / [name] / HasKey，
    /// 以及 JToken 的 (string) 强转。
    /// </summary>
    internal sealed class JObject
    {
        private readonly Dictionary<string, object> _map;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private JObject(Dictionary<string, object> map)
        {
            _map = map;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JObject Parse(string json)
        {
            // Any root other than an object, such as an array or a bare number, is rejected with
            // FormatException.
            var root = JsonReaderUtil.Parse(json) as Dictionary<string, object>;
            if (root == null)
            {
                throw new FormatException("JSON 根节点不是对象");
            }

            return new JObject(root);
        }

        public JToken this[string key]
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                object v;
                return _map.TryGetValue(key, out v) ? new JToken(v) : null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasKey(string key)
        {
            return _map.ContainsKey(key);
        }
    }
}
