// Stand-in for the engine's JsonUtility serializer (used by UnityEngine.JsonUtility): public fields and
// [SerializeField] fields of plain classes/structs, primitives, strings, enums (as numbers), arrays and List<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    static class Json
    {
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>(); for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
            foreach (var b in chain)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && !typeof(Delegate).IsAssignableFrom(f.FieldType)) yield return f;
        }
        internal static string Write(object o, bool pretty) { var sb = new StringBuilder(); WriteObj(sb, o, pretty, 0); return sb.ToString(); }
        static void Nl(StringBuilder sb, bool pretty, int ind) { if (pretty) sb.Append('\n').Append(' ', ind * 4); }
        static void WriteObj(StringBuilder sb, object o, bool pretty, int ind)
        {
            sb.Append('{'); bool first = true;
            foreach (var f in Fields(o.GetType()))
            {
                var v = f.GetValue(o);
                if (!first) sb.Append(','); first = false; Nl(sb, pretty, ind + 1);
                sb.Append('"').Append(f.Name).Append("\":"); if (pretty) sb.Append(' ');
                WriteVal(sb, v, f.FieldType, pretty, ind + 1);
            }
            if (!first) Nl(sb, pretty, ind); sb.Append('}');
        }
        static void WriteVal(StringBuilder sb, object v, Type t, bool pretty, int ind)
        {
            if (t == typeof(string)) { WriteStr(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { WriteStr(sb, v.ToString()); return; }
            if (t.IsPrimitive || t == typeof(decimal)) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t)) { sb.Append("{\"instanceID\":").Append(v is Object uo && uo != null ? uo.GetInstanceID() : 0).Append('}'); return; }
            var et = ElemType(t);
            if (et != null)
            {
                sb.Append('['); bool first = true;
                if (v != null) foreach (var e in (IEnumerable)v) { if (!first) sb.Append(','); first = false; Nl(sb, pretty, ind + 1); WriteVal(sb, e, et, pretty, ind + 1); }
                if (!first) Nl(sb, pretty, ind); sb.Append(']'); return;
            }
            if (v == null) v = t.IsValueType ? Activator.CreateInstance(t) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            WriteObj(sb, v, pretty, ind);
        }
        /// <summary>
        /// Arrays and lists nested inside arrays or lists are handled here by recursion, while
        /// Unity's serializer does not serialize jagged arrays or nested containers.
        /// </summary>
        static Type ElemType(Type t) => t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        static void WriteStr(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break; case '\\': sb.Append("\\\\"); break; case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break; case '\t': sb.Append("\\t"); break;
                    default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            sb.Append('"');
        }

        // ---- reading ----
        internal static object Read(string json, object target)
        {
            int i = 0; var tree = Parse(json, ref i) as Dictionary<string, object>;
            if (tree == null) throw new ArgumentException("JSON parse error: the root must be an object.");
            return Fill(target, tree);
        }
        static object Fill(object target, Dictionary<string, object> d)
        {
            foreach (var f in Fields(target.GetType())) if (d.TryGetValue(f.Name, out var raw)) f.SetValue(target, ToType(raw, f.FieldType, f.GetValue(target)));
            return target;
        }
        static object ToType(object raw, Type t, object existing)
        {
            if (t == typeof(string)) return raw as string ?? raw?.ToString();
            if (t == typeof(bool)) return raw is bool b ? b : false;
            if (t.IsEnum) return Enum.ToObject(t, raw is double de ? (long)de : 0L);
            if (t.IsPrimitive || t == typeof(decimal)) return raw is double dv ? Convert.ChangeType(dv, t, CultureInfo.InvariantCulture) : Activator.CreateInstance(t);
            if (typeof(Object).IsAssignableFrom(t)) return existing;
            var et = ElemType(t);
            if (et != null)
            {
                var items = raw as List<object> ?? new List<object>();
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                foreach (var e in items) list.Add(ToType(e, et, null));
                if (!t.IsArray) return list;
                var arr = Array.CreateInstance(et, list.Count); list.CopyTo(arr, 0); return arr;
            }
            if (!(raw is Dictionary<string, object> d)) return existing;
            object obj = existing ?? (t.IsValueType ? Activator.CreateInstance(t) : (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(null) ?? System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t)));
            return Fill(obj, d);
        }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object Parse(string s, ref int i)
        {
            Ws(s, ref i); if (i >= s.Length) throw new ArgumentException("JSON parse error: unexpected end.");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(); i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i); var k = (string)Parse(s, ref i); Ws(s, ref i);
                    if (s[i] != ':') throw new ArgumentException("JSON parse error: ':' expected at " + i); i++;
                    d[k] = Parse(s, ref i); Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == '}') { i++; return d; }
                    throw new ArgumentException("JSON parse error at " + i);
                }
            }
            if (c == '[')
            {
                var l = new List<object>(); i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Parse(s, ref i)); Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == ']') { i++; return l; }
                    throw new ArgumentException("JSON parse error at " + i);
                }
            }
            if (c == '"')
            {
                var sb = new StringBuilder(); i++;
                while (s[i] != '"')
                {
                    if (s[i] == '\\')
                    {
                        i++; char e = s[i];
                        if (e == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                        else sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == 'b' ? '\b' : e == 'f' ? '\f' : e);
                    }
                    else sb.Append(s[i]);
                    i++;
                }
                i++; return sb.ToString();
            }
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int st = i; while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (st == i) throw new ArgumentException("JSON parse error at " + i);
            return double.Parse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
