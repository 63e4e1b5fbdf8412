// Stands in for Microsoft.Management.Infrastructure (the MMI CIM client): the class metadata types CimClass,
// CimPropertyDeclaration, CimQualifier, CimMethodDeclaration and CimMethodParameterDeclaration.
using System;
using System.Collections.Generic;

namespace Microsoft.Management.Infrastructure
{
    public sealed class CimClass : IDisposable
    {
        internal CimClass(string name, string ns, CimClass superClass,
                          IEnumerable<CimPropertyDeclaration> properties, IEnumerable<CimMethodDeclaration> methods)
        {
            CimClassName = name;
            Namespace = ns;
            CimSuperClass = superClass;
            CimClassProperties = new CimReadOnlyKeyedCollection<CimPropertyDeclaration>(p => p.Name, properties);
            CimClassMethods = new CimReadOnlyKeyedCollection<CimMethodDeclaration>(m => m.Name, methods);
        }

        internal string Namespace { get; }

        public string CimClassName { get; }
        public CimClass CimSuperClass { get; }
        public string CimSuperClassName => CimSuperClass?.CimClassName;
        /// <summary>Declared and inherited properties.</summary>
        public CimReadOnlyKeyedCollection<CimPropertyDeclaration> CimClassProperties { get; }
        /// <summary>Declared and inherited methods.</summary>
        public CimReadOnlyKeyedCollection<CimMethodDeclaration> CimClassMethods { get; }

        /// <summary>
        /// Dispose does nothing in this stub and the class stays usable afterwards. The real
        /// CimClass releases its native handle and throws ObjectDisposedException if it is used
        /// after that.
        /// </summary>
        public void Dispose() { }
        public override string ToString() => Namespace + ":" + CimClassName;
    }

    public sealed class CimQualifier
    {
        internal CimQualifier(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public sealed class CimPropertyDeclaration
    {
        internal CimPropertyDeclaration(string name, CimType type, bool key, string referenceClassName)
        {
            Name = name;
            CimType = type;
            Flags = CimFlags.Property | (key ? CimFlags.Key : CimFlags.None);
            ReferenceClassName = referenceClassName;
            // Only a key qualifier is ever listed here. The real declaration lists every qualifier
            // the schema gives the property.
            var q = new List<CimQualifier>();
            if (key) q.Add(new CimQualifier("key", true));
            Qualifiers = new CimReadOnlyKeyedCollection<CimQualifier>(x => x.Name, q);
        }

        public string Name { get; }
        public CimType CimType { get; }
        public CimFlags Flags { get; }
        public string ReferenceClassName { get; }
        public CimReadOnlyKeyedCollection<CimQualifier> Qualifiers { get; }
    }

    public sealed class CimMethodParameterDeclaration
    {
        internal CimMethodParameterDeclaration(string name, CimType type, CimFlags flags)
        {
            Name = name; CimType = type; Flags = flags;
        }

        public string Name { get; }
        public CimType CimType { get; }
        public CimFlags Flags { get; }
    }

    public sealed class CimMethodDeclaration
    {
        internal CimMethodDeclaration(string name, IEnumerable<CimMethodParameterDeclaration> parameters, bool isStatic)
        {
            Name = name;
            Parameters = new CimReadOnlyKeyedCollection<CimMethodParameterDeclaration>(p => p.Name, parameters);
            IsStatic = isStatic;
        }

        public string Name { get; }
        public CimReadOnlyKeyedCollection<CimMethodParameterDeclaration> Parameters { get; }
        internal bool IsStatic { get; }
    }
}
