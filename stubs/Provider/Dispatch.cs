// Part of the stand-in for the Intel WMI provider: finds the C# handler of a WMI method (or of a create /
// modify / delete of a class) and runs it. Handlers are static methods anywhere in this assembly, marked with
// [WmiMethod("Class", "Method")] or [WmiIntrinsic("Class", Intrinsic.Modify)]; lookup walks the superclass chain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace HostStubs.Provider
{
    /// <summary>Marks <c>static void Handler(MethodCall call)</c> as the implementation of a WMI method.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class WmiMethodAttribute : Attribute
    {
        public WmiMethodAttribute(string className, string methodName) { ClassName = className; MethodName = methodName; }
        public string ClassName { get; }
        public string MethodName { get; }
    }

    internal enum Intrinsic { Create, Modify, Delete }

    /// <summary>Marks <c>static void Handler(IntrinsicCall call)</c> as the provider's own code for creating,
    /// modifying or deleting instances of a class (and its subclasses). Without one the generic behaviour applies.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class WmiIntrinsicAttribute : Attribute
    {
        public WmiIntrinsicAttribute(string className, Intrinsic kind) { ClassName = className; Kind = kind; }
        public string ClassName { get; }
        public Intrinsic Kind { get; }
    }

    /// <summary>What a method handler gets: the target, the in-parameters; it adds out-parameters and messages.</summary>
    internal sealed class MethodCall
    {
        public Repository Repo;
        public string Namespace;
        public StoredClass Class;
        /// <summary>The stored instance the method runs on; null for a static call.</summary>
        public StoredInstance Target;
        public string Method;
        public CimOperationOptions Options;
        public uint ReturnValue { get; set; }

        internal readonly Dictionary<string, object> InParams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<CimMethodParameter> OutParams = new List<CimMethodParameter>();
        internal readonly List<CimInstance> Messages = new List<CimInstance>();

        public bool Has(string name) => InParams.ContainsKey(name);

        /// <summary>An in-parameter (PSObject wrappers removed; converted to the declared type if the class declares
        /// the method); null when not given.</summary>
        public object In(string name) { InParams.TryGetValue(name, out object v); return v; }

        public string InText(string name) => Has(name) && In(name) != null ? CimValues.Text(In(name)) : null;

        /// <summary>The stored instance a reference in-parameter points to (CimException if there is none).</summary>
        public StoredInstance InRef(string name)
            => In(name) is CimInstance ci ? Repo.Find(Namespace, ci) : null;

        public void Out(string name, object value, CimType type)
        {
            OutParams.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            OutParams.Add(CimMethodParameter.Create(name, value, type, CimFlags.Out));
        }

        public void Out(string name, object value) => Out(name, value, CimValues.TypeOf(value));

        public const uint Stop = 1, Question = 2, Inform = 3;

        /// <summary>Adds an entry to WarningMessages.</summary>
        public void Message(uint action, uint errorCode, string text)
        {
            var m = new CimInstance("IANet_WarningMessage", Namespace);
            m.CimInstanceProperties.Add(CimProperty.Create("MessageAction", action, CimType.UInt32, CimFlags.None));
            m.CimInstanceProperties.Add(CimProperty.Create("ErrorCode", errorCode, CimType.UInt32, CimFlags.None));
            m.CimInstanceProperties.Add(CimProperty.Create("MessageText", text, CimType.String, CimFlags.None));
            Messages.Add(m);
        }

        public bool Stopped => Messages.Any(m => (uint)m.CimInstanceProperties["MessageAction"].Value == Stop);
    }

    /// <summary>What a create/modify/delete handler gets.</summary>
    internal sealed class IntrinsicCall
    {
        public Repository Repo;
        public string Namespace;
        /// <summary>Modify/Delete: the stored instance. Create: the new instance, not yet added.</summary>
        public StoredInstance Stored;
        /// <summary>The instance the client sent.</summary>
        public CimInstance Client;
        public CimOperationOptions Options;
    }

    internal static class Dispatch
    {
        private static readonly Lazy<List<(WmiMethodAttribute attr, MethodInfo handler)>> methods = new Lazy<List<(WmiMethodAttribute, MethodInfo)>>(
            () => Handlers().SelectMany(m => m.GetCustomAttributes<WmiMethodAttribute>().Select(a => (a, m))).ToList());
        private static readonly Lazy<List<(WmiIntrinsicAttribute attr, MethodInfo handler)>> intrinsics = new Lazy<List<(WmiIntrinsicAttribute, MethodInfo)>>(
            () => Handlers().SelectMany(m => m.GetCustomAttributes<WmiIntrinsicAttribute>().Select(a => (a, m))).ToList());

        private static IEnumerable<MethodInfo> Handlers()
            => typeof(Dispatch).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));

        /// <summary>Runs the handler of call.Method for call.Class (or its nearest superclass that has one).</summary>
        public static CimMethodResult Invoke(MethodCall call)
        {
            MethodInfo handler = null;
            for (StoredClass c = call.Class; c != null && handler == null; c = c.Super)
                handler = methods.Value.FirstOrDefault(h => h.attr.ClassName.Equals(c.Name, StringComparison.OrdinalIgnoreCase)
                                                         && h.attr.MethodName.Equals(call.Method, StringComparison.OrdinalIgnoreCase)).handler;
            if (handler == null) throw new CimException($"Method not supported: {call.Class.Name}.{call.Method}");

            MethodDecl decl = call.Class.Method(call.Method);
            if (decl != null)
                foreach (ParamDecl p in decl.Params.Where(x => !x.Out && call.Has(x.Name)))
                    if (p.Type != CimType.Reference && p.Type != CimType.ReferenceArray && p.Type != CimType.Instance && p.Type != CimType.InstanceArray)
                        call.InParams[p.Name] = call.Repo.ToStored(call.Namespace, call.In(p.Name), p.Type, p.Name);

            Run(handler, call);

            var outs = new List<CimMethodParameter>();
            outs.Add(CimMethodParameter.Create("WarningMessages", call.Messages.Count == 0 ? null : call.Messages.ToArray(), CimType.InstanceArray, CimFlags.Out));
            foreach (CimMethodParameter p in call.OutParams)
            {
                ParamDecl d = decl?.Params.FirstOrDefault(x => x.Out && x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                outs.Add(d == null || d.Type == CimType.Reference || d.Type == CimType.ReferenceArray
                    ? p : CimMethodParameter.Create(p.Name, CimValues.Coerce(p.Value, d.Type), d.Type, CimFlags.Out));
            }
            return new CimMethodResult(CimMethodParameter.Create("ReturnValue", call.ReturnValue, CimType.UInt32, CimFlags.Out), outs);
        }

        /// <summary>Runs the class's own create/modify/delete code; false when the class has none.</summary>
        public static bool RunIntrinsic(Intrinsic kind, IntrinsicCall call)
        {
            for (StoredClass c = call.Stored.Class; c != null; c = c.Super)
            {
                MethodInfo handler = intrinsics.Value.FirstOrDefault(h => h.attr.Kind == kind
                    && h.attr.ClassName.Equals(c.Name, StringComparison.OrdinalIgnoreCase)).handler;
                if (handler != null) { Run(handler, call); return true; }
            }
            return false;
        }

        private static void Run(MethodInfo handler, object call)
        {
            try { handler.Invoke(null, new[] { call }); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
