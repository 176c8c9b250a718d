/*
 * Converts already-parsed JSON nodes (strings, bools, number wrappers, List<object> arrays and
 * string-keyed dictionaries) into instances of a requested CLR type by reflection. ToType
 * dispatches on the target type and calls itself again for nullable underlying types, array
 * elements and list elements. Through Fill it also converts each member of a created object, so
 * the two methods walk the node tree from the top down. ResolveListType picks the concrete List<T>
 * to build for collection targets. Fill catches a failure in one member, so that member keeps its
 * constructor default and the rest of the object is still filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// JSON 绑定引擎：把解析出的节点按目标类型构建。
    /// </summary>
    internal static class JsonBinder
    {
        /// <summary>
        /// 根据当前值 + 目标类型做绑定。空节点按目标类型给出默认值；
        /// 数值节点先取 ToLong，再显式截断到目标宽度。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object ToType(object node, Type t)
        {
            // With no target type the node passes through unconverted.
            if (t == null)
            {
                return node;
            }

            if (node == null)
            {
                // A null node gives a plain value type its default, such as 0 for int; int? and
                // every reference type get null.
                if (t.IsValueType)
                {
                    if (Nullable.GetUnderlyingType(t) != null)
                    {
                        return null;
                    }

                    return Activator.CreateInstance(t);
                }

                return null;
            }

            // A present value for int? is converted as int and boxed, so the result never wraps a
            // Nullable.
            Type nt = Nullable.GetUnderlyingType(t);
            if (nt != null)
            {
                return ToType(node, nt);
            }

            if (t == typeof(object))
            {
                return node;
            }

            if (t == typeof(string))
            {
                string ss = node as string;
                return ss ?? Convert.ToString(node, CultureInfo.InvariantCulture);
            }

            // Captured once because the numeric branches below prefer the number wrapper and fall
            // back to Convert for strings or bools.
            JsonNumber jn = node as JsonNumber;

            if (t == typeof(bool))
            {
                if (node is bool)
                {
                    return node;
                }

                if (jn != null)
                {
                    // Any nonzero number is true: 2 gives true and 0 gives false.
                    return jn.ToLong() != 0;
                }

                return Convert.ToBoolean(node, CultureInfo.InvariantCulture);
            }

            if (t.IsEnum)
            {
                // Enum.ToObject accepts numbers that match no declared member, so 99 yields an
                // enum holding 99. A string is matched case-insensitively, and an unknown name
                // throws, which Fill turns into a skipped member; any other node kind gives the
                // zero value.
                if (jn != null)
                {
                    return Enum.ToObject(t, jn.ToLong());
                }

                string s = node as string;
                if (s != null)
                {
                    return Enum.Parse(t, s, true);
                }

                return Enum.ToObject(t, 0);
            }

            if (t == typeof(double))
            {
                return jn != null ? jn.ToDouble() : Convert.ToDouble(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(float))
            {
                return jn != null ? (float)jn.ToDouble() : Convert.ToSingle(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(decimal))
            {
                // Parsing the raw literal text keeps every written digit, so 0.1 stays exactly 0.1
                // instead of passing through a double.
                return jn != null ? decimal.Parse(jn.Raw, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(byte))
            {
                // The long is cast without a range check, and in C#'s default unchecked context
                // only the low bits survive: 300 becomes 44 and -1 becomes 255. The integer
                // branches below narrow the same way.
                return jn != null ? (byte)jn.ToLong() : Convert.ToByte(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(sbyte))
            {
                return jn != null ? (sbyte)jn.ToLong() : Convert.ToSByte(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(short))
            {
                return jn != null ? (short)jn.ToLong() : Convert.ToInt16(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(ushort))
            {
                return jn != null ? (ushort)jn.ToLong() : Convert.ToUInt16(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(int))
            {
                return jn != null ? (int)jn.ToLong() : Convert.ToInt32(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(uint))
            {
                return jn != null ? (uint)jn.ToLong() : Convert.ToUInt32(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(long))
            {
                return jn != null ? jn.ToLong() : Convert.ToInt64(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(ulong))
            {
                return jn != null ? (ulong)jn.ToLong() : Convert.ToUInt64(node, CultureInfo.InvariantCulture);
            }

            if (t == typeof(DateTime))
            {
                string ss2 = node as string;
                DateTime dt;
                // Only a non-empty string that parses under the invariant culture gives a date;
                // anything else, numbers included, yields DateTime.MinValue.
                if (!string.IsNullOrEmpty(ss2) && DateTime.TryParse(ss2, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    return dt;
                }

                return default(DateTime);
            }

            if (t == typeof(byte[]))
            {
                string ss3 = node as string;
                if (ss3 != null)
                {
                    // Invalid base64 throws FormatException, which Fill catches to skip the
                    // member.
                    return Convert.FromBase64String(ss3);
                }

                return null;
            }

            // JSON arrays arrive as List<object>; each element is converted to the element type,
            // so nested arrays and objects recurse.
            List<object> arr = node as List<object>;
            if (arr != null)
            {
                if (t.IsArray)
                {
                    Type e = t.GetElementType();
                    Array a = Array.CreateInstance(e, arr.Count);

                    for (int k = 0; k < arr.Count; k++)
                    {
                        a.SetValue(ToType(arr[k], e), k);
                    }

                    return a;
                }

                // Collection targets such as IList<int> or ICollection<string> get a new List<T>
                // with the matching element type; a concrete collection class gets its own type.
                Type ct = ResolveListType(t);
                if (ct != null)
                {
                    Type e2 = ct.GetGenericArguments()[0];
                    if (!t.IsAssignableFrom(ct) && !t.IsAbstract && !t.IsInterface)
                    {
                        object c = Activator.CreateInstance(t);
                        MethodInfo add = t.GetMethod("Add", new[] { e2 });

                        for (int k = 0; k < arr.Count; k++)
                        {
                            add.Invoke(c, new object[] { ToType(arr[k], e2) });
                        }

                        return c;
                    }

                    System.Collections.IList l = (System.Collections.IList)Activator.CreateInstance(ct);

                    for (int k = 0; k < arr.Count; k++)
                    {
                        l.Add(ToType(arr[k], e2));
                    }

                    return l;
                }

                // 目标类型能接收 List<object> 时，返回原始结构
                if (t.IsAssignableFrom(typeof(List<object>)))
                {
                    return arr;
                }

                // An array node aimed at a target that is neither a collection nor able to hold
                // List<object> converts to null.
                return null;
            }

            var dict = node as Dictionary<string, object>;
            // A remaining node kind that is not an object, such as a string aimed at a class type,
            // yields null.
            if (dict == null)
            {
                return null;
            }

            // 接口 / 抽象类型无法直接实例化，返回 null
            if (t.IsAbstract || t.IsInterface)
            {
                return null;
            }

            object target;
            try
            {
                // This needs a public parameterless constructor; a type without one yields null
                // instead of throwing.
                target = Activator.CreateInstance(t);
            }
            catch
            {
                return null;
            }

            // Members absent from the JSON keep whatever the constructor assigned.
            Fill(target, dict);
            return target;
        }

        /// <summary>
        /// 解析可实例化的列表目标类型：List&lt;T&gt; 原样返回，实现 IList&lt;T&gt; / ICollection&lt;T&gt; / IEnumerable&lt;T&gt; 的类型取 List&lt;T&gt;。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Type ResolveListType(Type t)
        {
            // A List<T> target is returned unchanged.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return t;
            }

            // For an interface target such as IList<int>, GetInterfaces lists its base interfaces
            // such as ICollection<int>. The first generic IList, ICollection or IEnumerable found
            // supplies the element type for a new List<T>, and null means no list can be built.
            Type[] ifaces = t.GetInterfaces();
            if (t.IsInterface)
            {
                Type[] all = new Type[ifaces.Length + 1];
                all[0] = t;
                ifaces.CopyTo(all, 1);
                ifaces = all;
            }

            for (int k = 0; k < ifaces.Length; k++)
            {
                Type i = ifaces[k];

                if (i.IsGenericType)
                {
                    Type gd = i.GetGenericTypeDefinition();
                    if (gd == typeof(IList<>) || gd == typeof(ICollection<>) || gd == typeof(IEnumerable<>))
                    {
                        return typeof(List<>).MakeGenericType(i.GetGenericArguments()[0]);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 把 JSON 对象按目标类型的成员表填充。键名先按成员的 JSON 名匹配，
        /// 再按字段 / 属性名匹配；不可写的成员直接跳过。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Fill(object target, Dictionary<string, object> map)
        {
            Type t = target.GetType();
            // Member metadata comes from JsonMembers.Of, and only members reporting CanWrite are
            // filled.
            JsonMember[] members = JsonMembers.Of(t);

            for (int k = 0; k < members.Length; k++)
            {
                JsonMember m = members[k];

                if (!m.CanWrite)
                {
                    continue;
                }

                object val;
                // The key is tried as m.Name first and then as the field or property name, so
                // either spelling fills the same member. If both are absent, the member keeps its
                // current value.
                if (!map.TryGetValue(m.Name, out val))
                {
                    string alt = m.Field != null ? m.Field.Name : m.Prop.Name;
                    if (!map.TryGetValue(alt, out val))
                    {
                        continue;
                    }
                }

                object boxed;
                try
                {
                    // A conversion exception skips only this member, and the loop goes on with the
                    // rest.
                    boxed = ToType(val, m.ValueType);
                }
                catch
                {
                    continue;
                }

                try
                {
                    m.Set(target, boxed);
                }
                catch
                {
                    // 只读 / 类型不兼容时静默跳过，保持向前兼容
                }
            }
        }
    }
}
