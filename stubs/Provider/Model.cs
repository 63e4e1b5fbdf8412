// Part of the stand-in for the Intel WMI provider and the WMI service: the in-memory model (classes with their
// metadata, stored instances with typed values and provider-side tags).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace HostStubs.Provider
{
    internal sealed class PropDecl
    {
        public string Name;
        public CimType Type;
        public bool Key;
        public string RefClass;   // for Reference / ReferenceArray
    }

    internal sealed class ParamDecl
    {
        public string Name;
        public CimType Type;
        public bool Out;
    }

    internal sealed class MethodDecl
    {
        public string Name;
        public bool Static;
        public List<ParamDecl> Params = new List<ParamDecl>();
    }

    internal sealed class StoredClass
    {
        public string Name;
        public string Namespace;
        public StoredClass Super;
        public List<PropDecl> OwnProps = new List<PropDecl>();
        public List<MethodDecl> OwnMethods = new List<MethodDecl>();
        private CimClass cim;

        /// <summary>Inherited then own properties (an own declaration replaces an inherited one of the same name).</summary>
        public List<PropDecl> AllProps
        {
            get
            {
                var all = Super == null ? new List<PropDecl>() : Super.AllProps;
                foreach (PropDecl p in OwnProps)
                {
                    int i = all.FindIndex(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) all[i] = p; else all.Add(p);
                }
                return all;
            }
        }

        public List<MethodDecl> AllMethods
        {
            get
            {
                var all = Super == null ? new List<MethodDecl>() : Super.AllMethods;
                foreach (MethodDecl m in OwnMethods)
                {
                    all.RemoveAll(x => x.Name.Equals(m.Name, StringComparison.OrdinalIgnoreCase));
                    all.Add(m);
                }
                return all;
            }
        }

        public PropDecl Prop(string name) => AllProps.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public MethodDecl Method(string name) => AllMethods.FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public List<PropDecl> Keys => AllProps.Where(p => p.Key).ToList();
        public bool IsAssociation => AllProps.Any(p => p.Type == CimType.Reference || p.Type == CimType.ReferenceArray);

        /// <summary>This class or one of its superclasses is named className (case-insensitive).</summary>
        public bool IsA(string className)
        {
            for (StoredClass c = this; c != null; c = c.Super)
                if (c.Name.Equals(className, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The client-side metadata; built once (the schema does not change at run time).</summary>
        public CimClass Cim
        {
            get
            {
                if (cim == null)
                {
                    var props = AllProps.Select(p => new CimPropertyDeclaration(p.Name, p.Type, p.Key, p.RefClass));
                    var methods = AllMethods.Select(m => new CimMethodDeclaration(m.Name,
                        m.Params.Select(x => new CimMethodParameterDeclaration(x.Name, x.Type, x.Out ? CimFlags.Out : CimFlags.In)), m.Static));
                    cim = new CimClass(Name, Namespace, Super?.Cim, props, methods);
                }
                return cim;
            }
        }

        public override string ToString() => Name;
    }

    internal sealed class StoredInstance
    {
        public StoredClass Class;
        /// <summary>Property values in their .NET form; Reference values are StoredInstance, ReferenceArray StoredInstance[].</summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Provider-side data that is not a CIM property (profiles, adapter state, reboot flag ...).</summary>
        public readonly Dictionary<string, string> Tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get { Values.TryGetValue(name, out object v); return v; }
            set { Values[name] = value; }
        }

        public string Text(string name) => CimValues.Text(this[name]);

        public string Tag(string name) { Tags.TryGetValue(name, out string v); return v; }

        public bool TagIsTrue(string name)
        {
            string v = Tag(name);
            return v != null && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Class.Key="value",... (like a WMI relative path).</summary>
        public override string ToString()
            => Class.Name + "." + string.Join(",", Class.Keys.Select(k => k.Name + "=\"" + Text(k.Name) + "\""));
    }
}
