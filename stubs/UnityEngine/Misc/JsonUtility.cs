// Stand-in for Unity's JsonUtility, with Unity's serializer rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// JSON as Unity's serializer does it: public fields and [SerializeField] fields (not static, readonly or
    /// [NonSerialized]) of the object and of nested [Serializable] types, arrays and List&lt;T&gt;; no
    /// dictionaries or properties; enums as numbers; null strings, arrays and nested objects written empty.
    /// </summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            // Unity's ToJson throws an ArgumentException for a UnityEngine.Object that is neither
            // a MonoBehaviour nor a ScriptableObject; this stub has no such check and writes such
            // an object's serialized fields like any other object's.
            Type t = obj.GetType();
            if (t.IsPrimitive || obj is string || t.IsArray || IsList(t))
            {
                return "{}";
            }
            var sb = new StringBuilder();
            WriteObject(sb, obj, t, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            Type t = typeof(T);
            if (t.IsPrimitive || t == typeof(string) || t.IsArray || IsList(t) || t.IsAbstract || t.IsInterface || typeof(Object).IsAssignableFrom(t))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + t.Name + ".'");
            }
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }
            object target = Activator.CreateInstance(t, true);
            Overwrite(json, target);
            return (T)target;
        }

        /// <summary>Reads the JSON into an existing object: fields it names change, the others stay.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            Overwrite(json, objectToOverwrite);
        }

        static void Overwrite(string json, object target)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new ArgumentException("JSON must represent an object type.");
                }
                ReadObject(doc.RootElement, target, 0);
            }
        }

        // ---------------------------------------------------------------- which fields

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType)
                    && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    chain.Insert(0, t);
                }
                var result = new List<FieldInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(f => f.MetadataToken))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false))
                        {
                            continue;
                        }
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))
                        {
                            continue;
                        }
                        if (IsSupported(f.FieldType, true))
                        {
                            result.Add(f);
                        }
                    }
                }
                FieldInfo[] arr = result.ToArray();
                s_Fields[type] = arr;
                return arr;
            }
        }

        static bool IsList(Type t)
        {
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        }

        static Type ElementType(Type t)
        {
            return t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        }

        static bool IsSupported(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum)
            {
                return t != typeof(IntPtr) && t != typeof(UIntPtr);
            }
            if (typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if ((t.IsArray && t.GetArrayRank() == 1) || IsList(t))
            {
                return allowCollection && IsSupported(ElementType(t), false);
            }
            return IsNested(t);
        }

        static bool IsNested(Type t)
        {
            return (t.IsClass || (t.IsValueType && !t.IsPrimitive)) && !t.IsAbstract && !t.IsGenericTypeDefinition
                && t.IsDefined(typeof(SerializableAttribute), false)
                && (t.Namespace == null || !t.Namespace.StartsWith("System"));
        }

        // ---------------------------------------------------------------- writing

        static void Indent(StringBuilder sb, bool pretty, int level)
        {
            if (pretty)
            {
                sb.Append('\n').Append(' ', level * 4);
            }
        }

        static void WriteObject(StringBuilder sb, object obj, Type type, bool pretty, int level)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in SerializedFields(type))
            {
                if (level >= MaxDepth && IsNested(f.FieldType))
                {
                    continue;
                }
                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                Indent(sb, pretty, level + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, level + 1);
            }
            if (!first)
            {
                Indent(sb, pretty, level);
            }
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int level)
        {
            if (type == typeof(string))
            {
                WriteString(sb, (string)value ?? "");
            }
            else if (type == typeof(bool))
            {
                sb.Append((bool)value ? "true" : "false");
            }
            else if (type == typeof(float))
            {
                sb.Append(FormatReal(((float)value).ToString("R", CultureInfo.InvariantCulture)));
            }
            else if (type == typeof(double))
            {
                sb.Append(FormatReal(((double)value).ToString("R", CultureInfo.InvariantCulture)));
            }
            else if (type == typeof(char))
            {
                sb.Append((int)(char)value);
            }
            else if (type.IsEnum)
            {
                sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else if (type.IsPrimitive)
            {
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else if (typeof(Object).IsAssignableFrom(type))
            {
                sb.Append(pretty ? "{\n" : "{");
                if (pretty)
                {
                    sb.Append(' ', (level + 1) * 4);
                }
                sb.Append(pretty ? "\"instanceID\": " : "\"instanceID\":");
                sb.Append(value is Object o && o != null ? o.GetInstanceID() : 0);
                Indent(sb, pretty, level);
                sb.Append('}');
            }
            else if (type.IsArray || IsList(type))
            {
                Type et = ElementType(type);
                IList list = (IList)value;
                sb.Append('[');
                if (list != null && list.Count > 0)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(',');
                        }
                        Indent(sb, pretty, level + 1);
                        WriteValue(sb, list[i], et, pretty, level + 1);
                    }
                    Indent(sb, pretty, level);
                }
                sb.Append(']');
            }
            else
            {
                WriteObject(sb, value ?? Activator.CreateInstance(type, true), type, pretty, level);
            }
        }

        static string FormatReal(string s)
        {
            if (s.IndexOfAny(new[] { '.', 'E', 'e', 'N', 'I' }) < 0)
            {
                s += ".0";
            }
            return s;
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------------------------------------------------------------- reading

        static void ReadObject(JsonElement e, object target, int level)
        {
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement v) || typeof(Object).IsAssignableFrom(f.FieldType))
                {
                    continue;
                }
                if (level >= MaxDepth && IsNested(f.FieldType))
                {
                    continue;
                }
                if (TryRead(v, f.FieldType, f.GetValue(target), level + 1, out object result))
                {
                    f.SetValue(target, result);
                }
            }
        }

        /// <summary>Converts a JSON value to the field's type; false (field left as it is) when they don't match.</summary>
        static bool TryRead(JsonElement v, Type type, object existing, int level, out object result)
        {
            result = null;
            switch (v.ValueKind)
            {
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return false;
            }
            if (type == typeof(string))
            {
                if (v.ValueKind == JsonValueKind.String)
                {
                    result = v.GetString();
                    return true;
                }
                if (v.ValueKind == JsonValueKind.Number || v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
                {
                    result = v.GetRawText();
                    return true;
                }
                return false;
            }
            if (type == typeof(bool))
            {
                if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
                {
                    result = v.GetBoolean();
                    return true;
                }
                return false;
            }
            if (type.IsPrimitive || type.IsEnum)
            {
                double d;
                if (v.ValueKind == JsonValueKind.Number)
                {
                    d = v.GetDouble();
                }
                else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                {
                    d = parsed;
                }
                else
                {
                    return false;
                }
                if (type == typeof(float))
                {
                    result = (float)d;
                }
                else if (type == typeof(double))
                {
                    result = d;
                }
                else if (type == typeof(long) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l))
                {
                    result = l;
                }
                else if (type == typeof(ulong) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out ulong ul))
                {
                    result = ul;
                }
                else if (type.IsEnum)
                {
                    result = Enum.ToObject(type, (long)d);
                }
                else
                {
                    result = Convert.ChangeType(Math.Truncate(d), type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            if (type.IsArray || IsList(type))
            {
                if (v.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }
                Type et = ElementType(type);
                var items = new List<object>();
                foreach (JsonElement item in v.EnumerateArray())
                {
                    items.Add(TryRead(item, et, null, level, out object r) ? r : DefaultOf(et));
                }
                if (type.IsArray)
                {
                    Array arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        arr.SetValue(items[i], i);
                    }
                    result = arr;
                }
                else
                {
                    IList list = (IList)Activator.CreateInstance(type);
                    foreach (object item in items)
                    {
                        list.Add(item);
                    }
                    result = list;
                }
                return true;
            }
            if (v.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            object target = existing ?? Activator.CreateInstance(type, true);
            ReadObject(v, target, level);
            result = target;
            return true;
        }

        static object DefaultOf(Type t)
        {
            if (t == typeof(string))
            {
                return "";
            }
            if (t.IsValueType || IsNested(t))
            {
                return Activator.CreateInstance(t, true);
            }
            return null;
        }
    }
}
