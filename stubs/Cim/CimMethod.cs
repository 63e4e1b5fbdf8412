// Stands in for Microsoft.Management.Infrastructure (the MMI CIM client): method parameters and results
// (CimMethodParametersCollection, CimMethodParameter, CimMethodResult).
using System;
using System.Collections.Generic;

namespace Microsoft.Management.Infrastructure
{
    public sealed class CimMethodParameter
    {
        private CimMethodParameter() { }

        public string Name { get; private set; }
        public object Value { get; set; }
        public CimType CimType { get; private set; }
        public CimFlags Flags { get; private set; }

        public static CimMethodParameter Create(string name, object value, CimFlags flags)
            => Create(name, value, CimValues.TypeOf(value), flags);

        public static CimMethodParameter Create(string name, object value, CimType type, CimFlags flags)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            return new CimMethodParameter { Name = name, Value = value, CimType = type, Flags = flags };
        }

        public override string ToString() => Name + " = " + CimValues.Text(Value);
    }

    public sealed class CimMethodParametersCollection : CimKeyedCollection<CimMethodParameter>, IDisposable
    {
        public CimMethodParametersCollection() : base(p => p.Name) { }
        public void Dispose() { }
    }

    public sealed class CimMethodResult : IDisposable
    {
        internal CimMethodResult(CimMethodParameter returnValue, IEnumerable<CimMethodParameter> outParameters)
        {
            ReturnValue = returnValue;
            OutParameters = new CimReadOnlyKeyedCollection<CimMethodParameter>(p => p.Name, outParameters);
        }

        public CimMethodParameter ReturnValue { get; }
        public CimReadOnlyKeyedCollection<CimMethodParameter> OutParameters { get; }
        /// <summary>
        /// Dispose does nothing in this stub. The real CimMethodResult releases the native instance
        /// that holds its results.
        /// </summary>
        public void Dispose() { }
    }
}
