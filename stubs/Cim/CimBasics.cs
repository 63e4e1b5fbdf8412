// Stands in for Microsoft.Management.Infrastructure (the MMI CIM client): the enums CimType and CimFlags,
// CimException and Options.CimOperationOptions, as far as the module uses them.
using System;
using System.Collections.Generic;

namespace Microsoft.Management.Infrastructure
{
    public enum CimType
    {
        Unknown,
        Boolean, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32, UInt64, SInt64, Real32, Real64, Char16,
        DateTime, String, Reference, Instance,
        BooleanArray, UInt8Array, SInt8Array, UInt16Array, SInt16Array, UInt32Array, SInt32Array, UInt64Array,
        SInt64Array, Real32Array, Real64Array, Char16Array, DateTimeArray, StringArray, ReferenceArray, InstanceArray,
    }

    [Flags]
    public enum CimFlags : long
    {
        None = 0,
        Property = 0x4,
        Key = 0x1000,
        In = 0x2000,
        Out = 0x4000,
    }

    /// <summary>Thrown for failed operations (unknown class or instance, bad query, ...).</summary>
    public class CimException : Exception
    {
        public CimException(string message) : base(message) { }
    }
}

namespace Microsoft.Management.Infrastructure.Options
{
    /// <summary>Operation options; the provider reads the custom options (ClientSetId, IANet_PartialData, ...).</summary>
    public class CimOperationOptions : IDisposable
    {
        internal readonly Dictionary<string, object> Custom = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void SetCustomOption(string optionName, object optionValue, bool mustComply)
        {
            Custom[optionName] = optionValue;
        }

        public void Dispose() { }
    }
}
