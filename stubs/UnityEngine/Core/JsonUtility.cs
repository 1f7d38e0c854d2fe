// Stand-in for UnityEngine.JsonUtility: public and [SerializeField] fields of [Serializable] types, as Unity writes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        static IEnumerable<FieldInfo> Fields(Type theType)
        {
            List<FieldInfo> aFields = new List<FieldInfo>();
            for (Type t = theType; t != null && t != typeof(object) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                aFields.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
                        && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
            }
            return aFields;
        }

        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using MemoryStream aStream = new MemoryStream();
            using (Utf8JsonWriter aWriter = new Utf8JsonWriter(aStream, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(aWriter, obj);
            return Encoding.UTF8.GetString(aStream.ToArray());
        }

        static void WriteObject(Utf8JsonWriter theWriter, object theValue)
        {
            theWriter.WriteStartObject();
            foreach (FieldInfo f in Fields(theValue.GetType()))
            {
                theWriter.WritePropertyName(f.Name);
                WriteValue(theWriter, f.GetValue(theValue), f.FieldType);
            }
            theWriter.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter theWriter, object theValue, Type theType)
        {
            switch (theValue)
            {
                case null:
                    if (theType == typeof(string)) theWriter.WriteStringValue("");
                    else if (typeof(IList).IsAssignableFrom(theType)) { theWriter.WriteStartArray(); theWriter.WriteEndArray(); }
                    else if (typeof(Object).IsAssignableFrom(theType)) { theWriter.WriteStartObject(); theWriter.WriteNumber("instanceID", 0); theWriter.WriteEndObject(); }
                    else theWriter.WriteNullValue();
                    return;
                case string s: theWriter.WriteStringValue(s); return;
                case bool b: theWriter.WriteBooleanValue(b); return;
                case Enum e: theWriter.WriteNumberValue(Convert.ToInt64(e)); return;
                case float f: theWriter.WriteNumberValue(f); return;
                case double d: theWriter.WriteNumberValue(d); return;
                case char c: theWriter.WriteNumberValue(c); return;
                case Object o: theWriter.WriteStartObject(); theWriter.WriteNumber("instanceID", o.GetInstanceID()); theWriter.WriteEndObject(); return;
                case IList aList:
                    theWriter.WriteStartArray();
                    Type anItem = theType.IsArray ? theType.GetElementType() : theType.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                    foreach (object o in aList) WriteValue(theWriter, o, anItem);
                    theWriter.WriteEndArray();
                    return;
            }
            if (theValue is ulong u) { theWriter.WriteNumberValue(u); return; }
            if (theValue.GetType().IsPrimitive || theValue is decimal) { theWriter.WriteNumberValue(Convert.ToDecimal(theValue)); return; }
            // Any other value is written field by field here, even when its type lacks
            // [Serializable], which Unity's serializer would leave out.
            WriteObject(theWriter, theValue);
        }

        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Types deriving from MonoBehaviour or ScriptableObject are built here like any other,
            // whereas Unity refuses to create those and asks for FromJsonOverwrite instead.
            object aTarget = Activator.CreateInstance(type, true);
            using JsonDocument aDoc = JsonDocument.Parse(json);
            ReadInto(aDoc.RootElement, aTarget);
            return aTarget;
        }

        static void ReadInto(JsonElement theElement, object theTarget)
        {
            if (theElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            foreach (FieldInfo f in Fields(theTarget.GetType()))
            {
                if (theElement.TryGetProperty(f.Name, out JsonElement aValue)) f.SetValue(theTarget, ReadValue(aValue, f.FieldType, f.GetValue(theTarget)));
            }
        }

        static object ReadValue(JsonElement theElement, Type theType, object theCurrent)
        {
            if (theElement.ValueKind == JsonValueKind.Null) return theType.IsValueType ? Activator.CreateInstance(theType) : null;
            if (theType == typeof(string)) return theElement.ValueKind == JsonValueKind.String ? theElement.GetString() : theElement.GetRawText();
            if (theType == typeof(bool)) return theElement.ValueKind == JsonValueKind.True;
            if (theType.IsEnum) return Enum.ToObject(theType, theElement.ValueKind == JsonValueKind.String ? Enum.Parse(theType, theElement.GetString()) : theElement.GetInt64());
            if (theType.IsPrimitive || theType == typeof(decimal)) return Convert.ChangeType(theElement.GetDouble(), theType, System.Globalization.CultureInfo.InvariantCulture);
            if (typeof(Object).IsAssignableFrom(theType)) return theCurrent;
            if (theType.IsArray || (theType.IsGenericType && theType.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type anItem = theType.IsArray ? theType.GetElementType() : theType.GetGenericArguments()[0];
                IList aList = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(anItem));
                foreach (JsonElement e in theElement.EnumerateArray()) aList.Add(ReadValue(e, anItem, null));
                if (!theType.IsArray) return aList;
                Array anArray = Array.CreateInstance(anItem, aList.Count);
                aList.CopyTo(anArray, 0);
                return anArray;
            }
            object aTarget = theCurrent ?? Activator.CreateInstance(theType, true);
            ReadInto(theElement, aTarget);
            return aTarget;
        }
    }
}
