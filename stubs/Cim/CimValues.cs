// Part of the Microsoft.Management.Infrastructure stand-in: value helpers shared by the client types and the
// provider (CimType of a .NET value, text form, conversion to a declared CimType).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Management.Infrastructure
{
    internal static class CimValues
    {
        /// <summary>PowerShell may hand values over wrapped in a PSObject; use the object inside.</summary>
        public static object Unwrap(object value)
        {
            while (value != null && value.GetType().FullName == "System.Management.Automation.PSObject")
                value = value.GetType().GetProperty("BaseObject").GetValue(value, null);
            return value;
        }

        public static bool IsArray(CimType t) => t >= CimType.BooleanArray;

        public static CimType ElementType(CimType t) => IsArray(t) ? t - (CimType.BooleanArray - CimType.Boolean) : t;

        public static CimType ArrayOf(CimType t) => IsArray(t) ? t : t + (CimType.BooleanArray - CimType.Boolean);

        public static CimType TypeOf(object value)
        {
            value = Unwrap(value);
            switch (value)
            {
                case null: return CimType.Unknown;
                case bool _: return CimType.Boolean;
                case byte _: return CimType.UInt8;
                case sbyte _: return CimType.SInt8;
                case ushort _: return CimType.UInt16;
                case short _: return CimType.SInt16;
                case uint _: return CimType.UInt32;
                case int _: return CimType.SInt32;
                case ulong _: return CimType.UInt64;
                case long _: return CimType.SInt64;
                case float _: return CimType.Real32;
                case double _: return CimType.Real64;
                case char _: return CimType.Char16;
                case DateTime _: return CimType.DateTime;
                case TimeSpan _: return CimType.DateTime;
                case string _: return CimType.String;
                case CimInstance _: return CimType.Instance;
                case Array a:
                    Type et = a.GetType().GetElementType();
                    if (et != typeof(object)) return ArrayOf(TypeOfElementType(et));
                    foreach (object o in a) if (Unwrap(o) != null) return ArrayOf(TypeOf(o));
                    return CimType.StringArray;
                default: return CimType.String;
            }
        }

        private static CimType TypeOfElementType(Type et)
        {
            if (et == typeof(CimInstance)) return CimType.Instance;
            if (et == typeof(string)) return CimType.String;
            return et.IsValueType ? TypeOf(Activator.CreateInstance(et)) : CimType.String;
        }

        /// <summary>Text form used for WQL comparisons, key matching and messages.</summary>
        public static string Text(object value)
        {
            value = Unwrap(value);
            switch (value)
            {
                case null: return "";
                case string s: return s;
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                case Array a:
                    var parts = new List<string>();
                    foreach (object o in a) parts.Add(Text(o));
                    return string.Join(",", parts);
                default: return value.ToString();
            }
        }

        /// <summary>Converts a value to the .NET form of a CimType; throws FormatException/OverflowException/InvalidCastException.</summary>
        public static object Coerce(object value, CimType type)
        {
            value = Unwrap(value);
            if (value == null || type == CimType.Unknown) return value;
            if (IsArray(type))
            {
                CimType et = ElementType(type);
                var items = new List<object>();
                if (value is IEnumerable e && !(value is string)) { foreach (object o in e) items.Add(Coerce(o, et)); }
                else items.Add(Coerce(value, et));
                Array result = Array.CreateInstance(ClrType(et), items.Count);
                for (int i = 0; i < items.Count; i++) result.SetValue(items[i], i);
                return result;
            }
            if (value is Array single && single.Length == 1 && type != CimType.String) value = Unwrap(single.GetValue(0));
            IFormatProvider inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case CimType.Boolean:
                    if (value is string bs) return bs.Trim() == "1" || bool.Parse(bs.Trim());
                    return Convert.ToBoolean(value, inv);
                case CimType.UInt8: return Convert.ToByte(Num(value), inv);
                case CimType.SInt8: return Convert.ToSByte(Num(value), inv);
                case CimType.UInt16: return Convert.ToUInt16(Num(value), inv);
                case CimType.SInt16: return Convert.ToInt16(Num(value), inv);
                case CimType.UInt32: return Convert.ToUInt32(Num(value), inv);
                case CimType.SInt32: return Convert.ToInt32(Num(value), inv);
                case CimType.UInt64: return Convert.ToUInt64(Num(value), inv);
                case CimType.SInt64: return Convert.ToInt64(Num(value), inv);
                case CimType.Real32: return Convert.ToSingle(value, inv);
                case CimType.Real64: return Convert.ToDouble(value, inv);
                case CimType.Char16: return Convert.ToChar(value, inv);
                case CimType.DateTime: return value is TimeSpan ? value : Convert.ToDateTime(value, inv);
                case CimType.String: return Text(value);
                default: return value; // Reference / Instance: the provider deals with those
            }
        }

        private static object Num(object value) => value is string s ? s.Trim() : value;

        public static Type ClrType(CimType t)
        {
            switch (t)
            {
                case CimType.Boolean: return typeof(bool);
                case CimType.UInt8: return typeof(byte);
                case CimType.SInt8: return typeof(sbyte);
                case CimType.UInt16: return typeof(ushort);
                case CimType.SInt16: return typeof(short);
                case CimType.UInt32: return typeof(uint);
                case CimType.SInt32: return typeof(int);
                case CimType.UInt64: return typeof(ulong);
                case CimType.SInt64: return typeof(long);
                case CimType.Real32: return typeof(float);
                case CimType.Real64: return typeof(double);
                case CimType.Char16: return typeof(char);
                case CimType.DateTime: return typeof(DateTime);
                case CimType.String: return typeof(string);
                case CimType.Reference:
                case CimType.Instance: return typeof(CimInstance);
                default: return typeof(object);
            }
        }
    }
}
