// Stands in for Microsoft.Management.Infrastructure (the MMI CIM client): CimInstance, CimProperty,
// CimSystemProperties and the keyed collections, as far as the module uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Management.Infrastructure
{
    /// <summary>Read-only list of named items; the string indexer is case-insensitive and gives null when missing.</summary>
    public class CimReadOnlyKeyedCollection<T> : IEnumerable<T> where T : class
    {
        internal readonly List<T> Items = new List<T>();
        private readonly Func<T, string> nameOf;

        internal CimReadOnlyKeyedCollection(Func<T, string> nameOf, IEnumerable<T> items = null)
        {
            this.nameOf = nameOf;
            if (items != null) Items.AddRange(items);
        }

        public T this[string name]
        {
            get
            {
                foreach (T item in Items)
                    if (string.Equals(nameOf(item), name, StringComparison.OrdinalIgnoreCase)) return item;
                return null;
            }
        }

        public int Count => Items.Count;
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>Keyed collection that can grow; adding a second item with the same name throws.</summary>
    public class CimKeyedCollection<T> : CimReadOnlyKeyedCollection<T> where T : class
    {
        private readonly Func<T, string> nameOf;

        internal CimKeyedCollection(Func<T, string> nameOf) : base(nameOf) { this.nameOf = nameOf; }

        public void Add(T item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (this[nameOf(item)] != null) throw new ArgumentException("An item named '" + nameOf(item) + "' already exists.");
            Items.Add(item);
        }
    }

    public sealed class CimProperty
    {
        private CimProperty() { }

        public string Name { get; private set; }
        public object Value { get; set; }
        public CimType CimType { get; private set; }
        public CimFlags Flags { get; private set; }

        public static CimProperty Create(string name, object value, CimFlags flags)
            => Create(name, value, CimValues.TypeOf(value), flags);

        public static CimProperty Create(string name, object value, CimType type, CimFlags flags)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            return new CimProperty { Name = name, Value = value, CimType = type, Flags = flags };
        }

        public override string ToString() => Name + " = " + CimValues.Text(Value);
    }

    public sealed class CimSystemProperties
    {
        internal CimSystemProperties(string className, string ns, string server)
        {
            ClassName = className; Namespace = ns; ServerName = server;
        }

        public string ClassName { get; }
        public string Namespace { get; }
        public string ServerName { get; }
    }

    /// <summary>A CIM object. PowerShell shows real ones through its CIM adapter ($x.Name); this stand-in gets the
    /// same effect as a dynamic object whose members are its CIM properties.</summary>
    public class CimInstance : System.Dynamic.DynamicObject, IDisposable
    {
        /// <summary>An instance of a class got from GetClass: every declared property, all null.</summary>
        public CimInstance(CimClass cimClass)
        {
            if (cimClass == null) throw new ArgumentNullException(nameof(cimClass));
            CimClass = cimClass;
            CimSystemProperties = new CimSystemProperties(cimClass.CimClassName, cimClass.Namespace, Environment.MachineName);
            foreach (CimPropertyDeclaration p in cimClass.CimClassProperties)
                CimInstanceProperties.Add(CimProperty.Create(p.Name, null, p.CimType, p.Flags));
        }

        /// <summary>A copy of another instance (same class, same property values).</summary>
        public CimInstance(CimInstance cimInstanceToClone)
        {
            if (cimInstanceToClone == null) throw new ArgumentNullException(nameof(cimInstanceToClone));
            CimClass = cimInstanceToClone.CimClass;
            CimSystemProperties = cimInstanceToClone.CimSystemProperties;
            foreach (CimProperty p in cimInstanceToClone.CimInstanceProperties)
                CimInstanceProperties.Add(CimProperty.Create(p.Name, p.Value, p.CimType, p.Flags));
        }

        /// <summary>A class-less instance the client builds itself (e.g. only key properties, to re-read it).</summary>
        public CimInstance(string className, string namespaceName)
        {
            if (string.IsNullOrEmpty(className)) throw new ArgumentNullException(nameof(className));
            CimSystemProperties = new CimSystemProperties(className, namespaceName, Environment.MachineName);
        }

        public CimKeyedCollection<CimProperty> CimInstanceProperties { get; } = new CimKeyedCollection<CimProperty>(p => p.Name);
        public CimClass CimClass { get; }
        public CimSystemProperties CimSystemProperties { get; }

        public void Dispose() { }

        public override bool TryGetMember(System.Dynamic.GetMemberBinder binder, out object result)
        {
            CimProperty p = CimInstanceProperties[binder.Name];
            result = p?.Value;
            return p != null;
        }

        public override bool TrySetMember(System.Dynamic.SetMemberBinder binder, object value)
        {
            CimProperty p = CimInstanceProperties[binder.Name];
            if (p != null) p.Value = value;
            return p != null;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            foreach (CimProperty p in CimInstanceProperties) yield return p.Name;
        }

        /// <summary>Key form, like the real one: Class (K1 = "v1", ...).</summary>
        public override string ToString()
        {
            var sb = new StringBuilder(CimSystemProperties.ClassName);
            string sep = " (";
            foreach (CimProperty p in CimInstanceProperties)
            {
                if ((p.Flags & CimFlags.Key) == 0) continue;
                sb.Append(sep).Append(p.Name).Append(" = \"").Append(CimValues.Text(p.Value)).Append('"');
                sep = ", ";
            }
            if (sep == ", ") sb.Append(')');
            return sb.ToString();
        }
    }
}
