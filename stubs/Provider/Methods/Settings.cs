// Part of the stand-in for the Intel WMI provider: adapter settings (IANet_AdapterSetting and its Enum, Int,
// String and MultiString subclasses): validating a new value, storing it, resetting to the default. SetDefault and
// Put serve every setting class (adapter, team, VLAN, FCoE), ValidateAndSetSetting the team and FCoE settings;
// SettingRules serves their own validation methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Management.Infrastructure;

namespace HostStubs.Provider.Methods
{
    internal enum SettingKind { Enum, Int, String, MultiString }

    /// <summary>A proposed value: the registry form, the display form, or why it is not acceptable.</summary>
    internal sealed class SettingValue
    {
        public object Current;
        public object Display;
        public string Error;
    }

    internal static class SettingRules
    {
        public const uint InvalidValue = 0x34000004;      // this stand-in's code for "value not acceptable"
        public const uint NoDefault = 0x34000005;         // this stand-in's code for "setting has no default"
        public const uint RebootRequired = 0x34000008;    // 872415240
        public const uint SettingUnchanged = 0x340000B1;  // 872415409

        public static SettingKind KindOf(StoredInstance s)
            => s.Class.Prop("CurrentValues") != null ? SettingKind.MultiString
             : s.Class.Prop("PossibleValues") != null ? SettingKind.Enum
             : s.Class.Prop("Min") != null ? SettingKind.Int
             : SettingKind.String;

        public static string CurrentProperty(StoredInstance s) => KindOf(s) == SettingKind.MultiString ? "CurrentValues" : "CurrentValue";

        private static string Label(StoredInstance s) => s.Text("DisplayName") != "" ? s.Text("DisplayName") : s.Text("Caption");

        private static SettingValue Bad(StoredInstance s, object value, string why)
            => new SettingValue { Error = $"The value '{CimValues.Text(value)}' is not valid for the setting '{Label(s)}'{why}." };

        /// <summary>The value as a list of strings (for multi-string settings and possible-value lists).</summary>
        private static string[] Strings(object value)
        {
            value = CimValues.Unwrap(value);
            if (value == null) return new string[0];
            if (value is string s) return new[] { s };
            if (value is IEnumerable e) return e.Cast<object>().Select(CimValues.Text).ToArray();
            return new[] { CimValues.Text(value) };
        }

        /// <summary>A scalar given as a one-element array counts as that element.</summary>
        private static string Scalar(object value)
        {
            string[] items = Strings(value);
            return items.Length == 1 ? items[0] : CimValues.Text(value);
        }

        private static object As(StoredInstance s, string property, object value)
        {
            PropDecl d = s.Class.Prop(property);
            return d == null ? value : CimValues.Coerce(value, d.Type);
        }

        /// <summary>Checks a registry value (CurrentValue / CurrentValues).</summary>
        public static SettingValue FromCurrent(StoredInstance s, object value)
        {
            switch (KindOf(s))
            {
                case SettingKind.Enum:
                {
                    string text = Scalar(value);
                    string[] possible = Strings(s["PossibleValues"]);
                    int i = Array.FindIndex(possible, p => p.Equals(text, StringComparison.OrdinalIgnoreCase));
                    if (i < 0) return Bad(s, value, "; possible values: " + string.Join(", ", possible));
                    return new SettingValue { Current = As(s, "CurrentValue", possible[i]), Display = As(s, "DisplayValue", Strings(s["PossibleDisplayValues"]).ElementAtOrDefault(i)) };
                }
                case SettingKind.Int:
                {
                    if (!long.TryParse(Scalar(value).Trim(), out long n)) return Bad(s, value, "; a number is expected");
                    long? min = s["Min"] == null ? (long?)null : Convert.ToInt64(s["Min"]);
                    long? max = s["Max"] == null ? (long?)null : Convert.ToInt64(s["Max"]);
                    long step = s["Step"] == null ? 1 : Math.Max(1, Convert.ToInt64(s["Step"]));
                    if (n < min || n > max || (n - (min ?? 0)) % step != 0)
                        return Bad(s, value, $"; allowed: {min} to {max} in steps of {step}");
                    return new SettingValue { Current = As(s, "CurrentValue", n), Display = As(s, "DisplayValue", n) };
                }
                case SettingKind.MultiString:
                {
                    string[] items = Strings(value);
                    return new SettingValue { Current = As(s, "CurrentValues", items), Display = As(s, "DisplayValue", items) };
                }
                default:
                {
                    string text = Scalar(value);
                    string pattern = s.Tag("pattern");
                    if (pattern != null && !Regex.IsMatch(text, pattern)) return Bad(s, value, "");
                    return new SettingValue { Current = As(s, "CurrentValue", text), Display = As(s, "DisplayValue", text) };
                }
            }
        }

        /// <summary>Checks a display value (DisplayValue).</summary>
        public static SettingValue FromDisplay(StoredInstance s, object value)
        {
            if (KindOf(s) != SettingKind.Enum) return FromCurrent(s, value);
            string text = Scalar(value);
            string[] shown = Strings(s["PossibleDisplayValues"]);
            int i = Array.FindIndex(shown, p => p.Equals(text, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return Bad(s, value, "; possible values: " + string.Join(", ", shown));
            return FromCurrent(s, Strings(s["PossibleValues"])[i]);
        }

        public static bool IsUnchanged(StoredInstance s, SettingValue v)
            => CimValues.Text(v.Current) == s.Text(CurrentProperty(s));

        public static void Store(StoredInstance s, SettingValue v)
        {
            s[CurrentProperty(s)] = v.Current;
            if (s.Class.Prop("DisplayValue") != null) s["DisplayValue"] = v.Display;
        }

        /// <summary>The messages a validation answers: stop if invalid, "unchanged", or a reboot notice.</summary>
        public static void Report(MethodCall call, StoredInstance s, SettingValue v)
        {
            if (v.Error != null)
                call.Message(MethodCall.Stop, InvalidValue, v.Error);
            else if (IsUnchanged(s, v))
                call.Message(MethodCall.Inform, SettingUnchanged, $"The setting '{Label(s)}' already has this value.");
            else if (s.TagIsTrue("reboot"))
                call.Message(MethodCall.Inform, RebootRequired,
                    $"The change to '{Label(s)}' takes effect after the computer restarts.\n\nRestart the computer to apply it.");
        }

        /// <summary>The value that differs from the stored one (registry form first, else display form); null if none.</summary>
        public static SettingValue Change(StoredInstance s, object current, object display)
        {
            object cur = CimValues.Unwrap(current);
            if (cur != null && CimValues.Text(cur) != s.Text(CurrentProperty(s))) return FromCurrent(s, cur);
            object shown = CimValues.Unwrap(display);
            if (shown != null && CimValues.Text(shown) != s.Text("DisplayValue")) return FromDisplay(s, shown);
            return null;
        }

        public static object DefaultOf(StoredInstance s)
            => KindOf(s) == SettingKind.MultiString ? s["DefaultValues"] : s["DefaultValue"];
    }

    internal static class AdapterSettings
    {
        [WmiMethod("IANet_AdapterSetting", "ValidateSettingModification")]
        private static void ValidateSettingModification(MethodCall call)
        {
            StoredInstance s = call.Target;
            object value = call.Has("CurrentValues") ? call.In("CurrentValues") : call.In("CurrentValue");
            SettingRules.Report(call, s, SettingRules.FromCurrent(s, value));
        }

        [WmiMethod("IANet_AdapterSetting", "ValidateSettingModificationEx")]
        private static void ValidateSettingModificationEx(MethodCall call)
        {
            StoredInstance s = call.Target;
            SettingRules.Report(call, s, SettingRules.FromDisplay(s, call.In("DisplayValue")));
        }

        [WmiMethod("IANet_Setting", "SetDefault")]
        private static void SetDefault(MethodCall call)
        {
            StoredInstance s = call.Target;
            object def = SettingRules.DefaultOf(s);
            if (s.Text("DetailId") == "8" || def == null)
            {
                call.Message(MethodCall.Stop, SettingRules.NoDefault, $"The setting '{s.Text("DisplayName")}' has no default value.");
                return;
            }
            SettingValue v = SettingRules.FromCurrent(s, def);
            SettingRules.Report(call, s, v);
            if (v.Error == null) SettingRules.Store(s, v);
        }

        /// <summary>Team and FCoE settings: checks the new value (registry form first, else display form; none: the stored
        /// value) and stores it unless the client only asks for validation (SetValuesOnNoError 0) or the value is refused.</summary>
        [WmiMethod("IANet_Setting", "ValidateAndSetSetting")]
        private static void ValidateAndSetSetting(MethodCall call)
        {
            StoredInstance s = call.Target;
            SettingValue v = SettingRules.Change(s, call.In("CurrentValue"), call.In("DisplayValue")) ?? SettingRules.FromCurrent(s, s[SettingRules.CurrentProperty(s)]);
            SettingRules.Report(call, s, v);
            if (v.Error == null && Convert.ToUInt32(call.In("SetValuesOnNoError") ?? 0u) != 0) SettingRules.Store(s, v);
        }

        /// <summary>Put of a setting (adapter, team, VLAN or FCoE): the changed value (registry or display form) is
        /// checked and stored, the other form derived from it; other properties are the provider's and stay as they are.</summary>
        [WmiIntrinsic("IANet_Setting", Intrinsic.Modify)]
        private static void Modify(IntrinsicCall call)
        {
            SettingValue v = SettingRules.Change(call.Stored, call.Client.CimInstanceProperties[SettingRules.CurrentProperty(call.Stored)]?.Value,
                                                 call.Client.CimInstanceProperties["DisplayValue"]?.Value);
            if (v == null) return;
            if (v.Error != null) throw new CimException(v.Error);
            SettingRules.Store(call.Stored, v);
        }
    }
}
