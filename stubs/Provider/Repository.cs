// Part of the stand-in for the Intel WMI provider and the WMI service: the repository of classes and instances,
// loaded once per process from machine.xml; lookups by keys, snapshots for the client, storing client values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Management.Infrastructure;

namespace HostStubs.Provider
{
    internal sealed partial class Repository
    {
        /// <summary>
        /// All classes and instances live in memory once they are loaded from machine.xml. Creates,
        /// modifications, deletes and RunTest results last only for the process and are never
        /// written back. The real provider reads and changes the actual adapters.
        /// </summary>
        private static readonly Lazy<Repository> instance = new Lazy<Repository>(() => new Repository(MachineFile.Load()));
        public static Repository Instance => instance.Value;

        /// <summary>Every operation on the repository runs under this lock.</summary>
        public readonly object Sync = new object();

        private readonly Dictionary<string, Dictionary<string, StoredClass>> classes =
            new Dictionary<string, Dictionary<string, StoredClass>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<StoredInstance>> instances =
            new Dictionary<string, List<StoredInstance>>(StringComparer.OrdinalIgnoreCase);

        public static string NormalizeNamespace(string ns) => (ns ?? @"root\cimv2").Replace('/', '\\').Trim('\\');

        // ---------------------------------------------------------------- loading

        private Repository(XDocument doc)
        {
            var byId = new Dictionary<string, StoredInstance>(StringComparer.OrdinalIgnoreCase);
            var pendingRefs = new List<Action>();
            foreach (XElement nsElement in doc.Root.Elements("Namespace"))
            {
                string ns = NormalizeNamespace((string)nsElement.Attribute("name"));
                var nsClasses = new Dictionary<string, StoredClass>(StringComparer.OrdinalIgnoreCase);
                classes[ns] = nsClasses;
                instances[ns] = new List<StoredInstance>();
                foreach (XElement c in nsElement.Elements("Class"))
                    nsClasses.Add((string)c.Attribute("name"), LoadClass(ns, c));
                foreach (XElement c in nsElement.Elements("Class"))
                {
                    string super = (string)c.Attribute("super");
                    if (super != null) nsClasses[(string)c.Attribute("name")].Super = GetClass(ns, super);
                }
                foreach (XElement e in nsElement.Elements("Instance"))
                {
                    StoredInstance si = LoadInstance(ns, e, byId, pendingRefs);
                    instances[ns].Add(si);
                    string id = (string)e.Attribute("id");
                    if (id != null) byId.Add(id, si);
                }
            }
            foreach (Action resolve in pendingRefs) resolve();
        }

        private static StoredClass LoadClass(string ns, XElement c)
        {
            var sc = new StoredClass { Name = (string)c.Attribute("name"), Namespace = ns };
            foreach (XElement p in c.Elements("Property"))
                sc.OwnProps.Add(new PropDecl
                {
                    Name = (string)p.Attribute("name"),
                    Type = ParseType((string)p.Attribute("type")),
                    Key = (bool?)p.Attribute("key") ?? false,
                    RefClass = (string)p.Attribute("class"),
                });
            foreach (XElement m in c.Elements("Method"))
            {
                var md = new MethodDecl { Name = (string)m.Attribute("name"), Static = (bool?)m.Attribute("static") ?? false };
                foreach (XElement p in m.Elements("Param"))
                    md.Params.Add(new ParamDecl
                    {
                        Name = (string)p.Attribute("name"),
                        Type = ParseType((string)p.Attribute("type")),
                        Out = (bool?)p.Attribute("out") ?? false,
                    });
                sc.OwnMethods.Add(md);
            }
            return sc;
        }

        /// <summary>CimType names; "Int32" style names are accepted for "SInt32".</summary>
        public static CimType ParseType(string name)
        {
            if (name == null) return CimType.String;
            if (name.StartsWith("Int", StringComparison.OrdinalIgnoreCase)) name = "S" + name;
            return (CimType)Enum.Parse(typeof(CimType), name, true);
        }

        private StoredInstance LoadInstance(string ns, XElement e, Dictionary<string, StoredInstance> byId, List<Action> pendingRefs)
        {
            var si = new StoredInstance { Class = GetClass(ns, (string)e.Attribute("class")) };
            foreach (XAttribute a in e.Attributes())
                if (a.Name != "class" && a.Name != "id") si.Tags[a.Name.LocalName] = a.Value;
            foreach (XElement p in e.Elements("P"))
            {
                string name = (string)p.Attribute("n");
                PropDecl decl = si.Class.Prop(name)
                    ?? throw new InvalidDataException($"machine.xml: class {si.Class.Name} has no property {name}");
                if ((bool?)p.Attribute("null") == true) { si[decl.Name] = null; continue; }
                if (decl.Type == CimType.Reference)
                {
                    string target = (string)p.Attribute("ref");
                    pendingRefs.Add(() => si[decl.Name] = Lookup(byId, target));
                }
                else if (decl.Type == CimType.ReferenceArray)
                {
                    string[] targets = p.Elements("R").Select(r => r.Value).ToArray();
                    pendingRefs.Add(() => si[decl.Name] = targets.Select(t => Lookup(byId, t)).ToArray());
                }
                else if (CimValues.IsArray(decl.Type))
                    si[decl.Name] = CimValues.Coerce(p.Elements("V").Select(v => (object)v.Value).ToArray(), decl.Type);
                else
                    si[decl.Name] = CimValues.Coerce(p.Value, decl.Type);
            }
            return si;
        }

        private static StoredInstance Lookup(Dictionary<string, StoredInstance> byId, string id)
            => byId.TryGetValue(id ?? "", out StoredInstance si) ? si : throw new InvalidDataException("machine.xml: no instance with id " + id);

        // ---------------------------------------------------------------- lookups

        public StoredClass FindClass(string ns, string name)
        {
            if (name != null && classes.TryGetValue(NormalizeNamespace(ns), out var nsClasses) && nsClasses.TryGetValue(name, out StoredClass c))
                return c;
            return null;
        }

        public StoredClass GetClass(string ns, string name)
            => FindClass(ns, name) ?? throw new CimException($"Invalid class: {name} (namespace {ns})");

        /// <summary>All stored instances of a namespace, in data file order.</summary>
        public List<StoredInstance> All(string ns)
            => instances.TryGetValue(NormalizeNamespace(ns), out var list) ? list : throw new CimException("Invalid namespace: " + ns);

        /// <summary>Instances of the class and of its subclasses.</summary>
        public IEnumerable<StoredInstance> InstancesOf(string ns, string className)
        {
            StoredClass c = GetClass(ns, className);
            return All(ns).Where(i => i.Class.IsA(c.Name)).ToList();
        }

        /// <summary>The stored instance a client instance stands for: same class (or a subclass), same key values.</summary>
        public StoredInstance Find(string ns, CimInstance client)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            return TryFind(ns, client) ?? throw new CimException("Not found: " + client);
        }

        public StoredInstance TryFind(string ns, CimInstance client)
        {
            string className = client.CimSystemProperties.ClassName;
            if (client.CimSystemProperties.Namespace != null) ns = client.CimSystemProperties.Namespace;
            if (FindClass(ns, className) == null) return null;
            foreach (StoredInstance si in InstancesOf(ns, className))
            {
                bool match = true;
                foreach (PropDecl key in si.Class.Keys)
                {
                    CimProperty cp = client.CimInstanceProperties[key.Name];
                    if (cp == null || !SameKeyValue(ns, si[key.Name], cp.Value)) { match = false; break; }
                }
                if (match) return si;
            }
            return null;
        }

        private bool SameKeyValue(string ns, object stored, object client)
        {
            client = CimValues.Unwrap(client);
            if (stored is StoredInstance target)
                return client is CimInstance ci && ReferenceEquals(TryFind(ns, ci), target);
            return string.Equals(CimValues.Text(stored), CimValues.Text(client), StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------------- client snapshots

        /// <summary>A copy of a stored instance for the client. References become instances of the referenced
        /// objects (full copies near the top, key-only further down, so cycles end).</summary>
        public CimInstance ToClient(StoredInstance si, int depth = 0)
        {
            var ci = new CimInstance(si.Class.Cim);
            foreach (CimProperty p in ci.CimInstanceProperties)
            {
                // References come back full one level down and key-only below that. For an
                // instance built at depth 0, a referenced adapter is a full copy at depth 1, and
                // what that adapter references is built at depth 2 with keys only. Real WMI
                // returns every reference as an instance carrying only its key properties.
                if (depth > 1 && (p.Flags & CimFlags.Key) == 0) continue;
                p.Value = ValueToClient(si[p.Name], depth);
            }
            return ci;
        }

        private object ValueToClient(object v, int depth)
        {
            switch (v)
            {
                case StoredInstance target: return ToClient(target, depth + 1);
                case StoredInstance[] targets: return targets.Select(t => ToClient(t, depth + 1)).ToArray();
                case CimInstance embedded: return Clone(embedded);
                case CimInstance[] embedded: return embedded.Select(Clone).ToArray();
                case Array a: return a.Clone();
                default: return v;
            }
        }

        /// <summary>Deep copy of a client-side instance (for embedded objects).</summary>
        public static CimInstance Clone(CimInstance c)
        {
            if (c == null) return null;
            CimInstance copy = c.CimClass != null
                ? new CimInstance(c.CimClass)
                : new CimInstance(c.CimSystemProperties.ClassName, c.CimSystemProperties.Namespace);
            foreach (CimProperty p in c.CimInstanceProperties)
            {
                object v = CimValues.Unwrap(p.Value);
                v = v is CimInstance e ? Clone(e) : v is CimInstance[] ea ? ea.Select(Clone).ToArray() : v is Array a ? a.Clone() : v;
                CimProperty existing = copy.CimInstanceProperties[p.Name];
                if (existing != null) existing.Value = v;
                else copy.CimInstanceProperties.Add(CimProperty.Create(p.Name, v, p.CimType, p.Flags));
            }
            return copy;
        }

        // ---------------------------------------------------------------- storing client values

        /// <summary>Converts a client value to the stored form of a declared type (references are resolved to the
        /// stored instances; embedded instances are copied). Throws CimException when it does not fit.</summary>
        public object ToStored(string ns, object value, CimType type, string what)
        {
            value = CimValues.Unwrap(value);
            if (value == null) return null;
            try
            {
                switch (type)
                {
                    case CimType.Reference:
                        return value is StoredInstance ? value : Find(ns, (CimInstance)value);
                    case CimType.ReferenceArray:
                        return ((System.Collections.IEnumerable)value).Cast<object>()
                            .Select(o => (StoredInstance)ToStored(ns, o, CimType.Reference, what)).ToArray();
                    case CimType.Instance:
                        return Clone((CimInstance)value);
                    case CimType.InstanceArray:
                        return ((System.Collections.IEnumerable)value).Cast<object>()
                            .Select(o => Clone((CimInstance)CimValues.Unwrap(o))).ToArray();
                    default:
                        return CimValues.Coerce(value, type);
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new CimException($"Type mismatch: {what} cannot take the value '{CimValues.Text(value)}' ({type}).");
            }
        }

        /// <summary>Stores the client's values of the non-key properties it carries (except the names given).</summary>
        public void StoreNonKeyProperties(StoredInstance si, CimInstance client, params string[] except)
        {
            foreach (CimProperty p in client.CimInstanceProperties)
            {
                PropDecl decl = si.Class.Prop(p.Name);
                if (decl == null || decl.Key || except.Contains(decl.Name, StringComparer.OrdinalIgnoreCase)) continue;
                si[decl.Name] = ToStored(si.Class.Namespace, p.Value, decl.Type, decl.Name);
            }
        }

        /// <summary>A new stored instance from a client instance (every property it carries that the class declares).</summary>
        public StoredInstance FromClient(string ns, CimInstance client)
        {
            var si = new StoredInstance { Class = GetClass(ns, client.CimSystemProperties.ClassName) };
            foreach (CimProperty p in client.CimInstanceProperties)
            {
                PropDecl decl = si.Class.Prop(p.Name)
                    ?? throw new CimException($"Invalid property: {si.Class.Name} has no property {p.Name}");
                si[decl.Name] = ToStored(ns, p.Value, decl.Type, decl.Name);
            }
            return si;
        }

        public void Add(StoredInstance si)
        {
            List<StoredInstance> list = All(si.Class.Namespace);
            foreach (StoredInstance other in list)
                if (other.Class.IsA(si.Class.Name) || si.Class.IsA(other.Class.Name))
                    if (si.Class.Keys.Count > 0 && si.Class.Keys.All(k => SameStored(other[k.Name], si[k.Name])))
                        throw new CimException("Already exists: " + si);
            list.Add(si);
        }

        private static bool SameStored(object a, object b)
            => a is StoredInstance || b is StoredInstance ? ReferenceEquals(a, b)
             : string.Equals(CimValues.Text(a), CimValues.Text(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>Removes an instance and the association instances that reference it.</summary>
        public void Remove(StoredInstance si)
        {
            List<StoredInstance> list = All(si.Class.Namespace);
            list.Remove(si);
            foreach (StoredInstance assoc in ReferencingInstances(si, null, null).ToList())
                list.Remove(assoc);
        }

        // ---------------------------------------------------------------- associations

        /// <summary>Association instances (of associationClass, if given) that point at the source (through sourceRole, if given).</summary>
        public IEnumerable<StoredInstance> ReferencingInstances(StoredInstance source, string associationClass, string sourceRole)
        {
            foreach (StoredInstance a in All(source.Class.Namespace).ToList())
            {
                if (!a.Class.IsAssociation || (associationClass != null && !a.Class.IsA(associationClass))) continue;
                if (RefProps(a).Any(r => Points(a[r.Name], source) && (sourceRole == null || r.Name.Equals(sourceRole, StringComparison.OrdinalIgnoreCase))))
                    yield return a;
            }
        }

        /// <summary>The instances at the other ends of the associations that point at the source.</summary>
        public IEnumerable<StoredInstance> AssociatedInstances(StoredInstance source, string associationClass, string resultClass,
                                                               string sourceRole, string resultRole)
        {
            var result = new List<StoredInstance>();
            foreach (StoredInstance a in ReferencingInstances(source, associationClass, sourceRole))
                foreach (PropDecl r in RefProps(a))
                {
                    if (resultRole != null && !r.Name.Equals(resultRole, StringComparison.OrdinalIgnoreCase)) continue;
                    object v = a[r.Name];
                    var targets = v is StoredInstance one ? new[] { one } : v as StoredInstance[] ?? new StoredInstance[0];
                    foreach (StoredInstance t in targets)
                        if (!ReferenceEquals(t, source) && (resultClass == null || t.Class.IsA(resultClass)) && !result.Contains(t))
                            result.Add(t);
                }
            return result;
        }

        private static IEnumerable<PropDecl> RefProps(StoredInstance a)
            => a.Class.AllProps.Where(p => p.Type == CimType.Reference || p.Type == CimType.ReferenceArray);

        private static bool Points(object v, StoredInstance target)
            => ReferenceEquals(v, target) || (v is StoredInstance[] many && many.Contains(target));
    }

    /// <summary>Finds and reads machine.xml (next to HostStubs.dll).</summary>
    internal static class MachineFile
    {
        public const string FileName = "machine.xml";

        private static readonly Lazy<XDocument> doc = new Lazy<XDocument>(Read);

        public static XDocument Load() => doc.Value;

        private static XDocument Read()
        {
            string dir = Path.GetDirectoryName(typeof(MachineFile).Assembly.Location);
            string path = Path.Combine(dir ?? ".", FileName);
            if (!File.Exists(path)) throw new FileNotFoundException("The stand-in machine description is missing.", path);
            return XDocument.Load(path);
        }
    }
}
