// Stands in for Microsoft.Management.Infrastructure (the MMI CIM client): CimSession, the local connection to the
// WMI service. Here every operation goes to the in-memory provider (HostStubs.Provider.Repository); instances
// handed out are snapshots, and instances handed in are matched to the stored ones by class and key values.
using System;
using System.Collections.Generic;
using System.Linq;
using HostStubs.Provider;
using Microsoft.Management.Infrastructure.Options;

namespace Microsoft.Management.Infrastructure
{
    public sealed class CimSession : IDisposable
    {
        private readonly Repository repo;
        private bool closed;

        private CimSession(Repository repo) { this.repo = repo; }

        /// <summary>Only the local machine exists here (null, ".", "localhost" or the machine name).</summary>
        public static CimSession Create(string computerName)
        {
            // Any other computer name throws here at once. The real Create can open a session to a
            // remote computer.
            if (!string.IsNullOrEmpty(computerName) && computerName != "." &&
                !computerName.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
                !computerName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new CimException("The computer " + computerName + " cannot be reached.");
            return new CimSession(Repository.Instance);
        }

        public void Close() { closed = true; }
        public void Dispose() { closed = true; }

        private T Run<T>(Func<T> operation)
        {
            if (closed) throw new ObjectDisposedException(nameof(CimSession));
            lock (repo.Sync) return operation();
        }

        // ------------------------------------------------------------ reading

        public IEnumerable<CimInstance> QueryInstances(string namespaceName, string queryDialect, string queryExpression,
                                                       CimOperationOptions options = null)
        {
            if (!"WQL".Equals(queryDialect, StringComparison.OrdinalIgnoreCase))
                throw new CimException("Query language not supported: " + queryDialect);
            // The query runs and the snapshots are copied into a list during this call. The real
            // QueryInstances returns an enumerable that starts the operation only when it is
            // enumerated.
            return Run(() =>
            {
                WqlQuery q = WqlQuery.Parse(queryExpression);
                return Snapshots(repo.InstancesOf(namespaceName, q.ClassName).Where(q.Where), options);
            });
        }

        public CimInstance GetInstance(string namespaceName, CimInstance instanceId)
            => GetInstance(namespaceName, instanceId, null);

        /// <summary>
        /// The options are ignored here, so IANet_PartialData has no effect on a single instance.
        /// The real GetInstance hands the options to the operation.
        /// </summary>
        public CimInstance GetInstance(string namespaceName, CimInstance instanceId, CimOperationOptions options)
            => Run(() => repo.ToClient(repo.Find(namespaceName, instanceId)));

        public CimClass GetClass(string namespaceName, string className, CimOperationOptions options = null)
            => Run(() => repo.GetClass(namespaceName, className).Cim);

        /// <summary>
        /// As in QueryInstances, these results are gathered into a list when the method is called.
        /// The real session gathers them only when they are enumerated.
        /// </summary>
        public IEnumerable<CimInstance> EnumerateAssociatedInstances(string namespaceName, CimInstance sourceInstance,
            string associationClassName, string resultClassName, string sourceRole, string resultRole,
            CimOperationOptions options = null)
            => Run(() => Snapshots(repo.AssociatedInstances(repo.Find(namespaceName, sourceInstance),
                                                            associationClassName, resultClassName, sourceRole, resultRole), options));

        public IEnumerable<CimInstance> EnumerateReferencingInstances(string namespaceName, CimInstance sourceInstance,
            string associationClassName, string sourceRole, CimOperationOptions options = null)
            => Run(() => Snapshots(repo.ReferencingInstances(repo.Find(namespaceName, sourceInstance),
                                                             associationClassName, sourceRole), options));

        /// <summary>Copies for the client; with the custom option IANet_PartialData set to a profile mask (not -1),
        /// only the instances tagged with one of its profiles.</summary>
        private List<CimInstance> Snapshots(IEnumerable<StoredInstance> found, CimOperationOptions options)
        {
            int mask = -1;
            if (options != null && options.Custom.TryGetValue("IANet_PartialData", out object o) && o != null)
                mask = Convert.ToInt32(CimValues.Unwrap(o));
            if (mask != -1) found = found.Where(i => (Profiles.Of(i) & mask) != 0);
            return found.Select(i => repo.ToClient(i)).ToList();
        }

        // ------------------------------------------------------------ writing

        public CimInstance ModifyInstance(string namespaceName, CimInstance instance, CimOperationOptions options = null)
            => Run(() =>
            {
                StoredInstance si = repo.Find(namespaceName, instance);
                var call = new IntrinsicCall { Repo = repo, Namespace = namespaceName, Stored = si, Client = instance, Options = options };
                if (!Dispatch.RunIntrinsic(Intrinsic.Modify, call)) repo.StoreNonKeyProperties(si, instance);
                return repo.ToClient(si);
            });

        public CimInstance CreateInstance(string namespaceName, CimInstance instance, CimOperationOptions options = null)
            => Run(() =>
            {
                StoredInstance si = repo.FromClient(namespaceName, instance);
                Dispatch.RunIntrinsic(Intrinsic.Create, new IntrinsicCall { Repo = repo, Namespace = namespaceName, Stored = si, Client = instance, Options = options });
                repo.Add(si);
                return repo.ToClient(si);
            });

        public void DeleteInstance(string namespaceName, CimInstance instance, CimOperationOptions options = null)
            => Run(() =>
            {
                StoredInstance si = repo.Find(namespaceName, instance);
                Dispatch.RunIntrinsic(Intrinsic.Delete, new IntrinsicCall { Repo = repo, Namespace = namespaceName, Stored = si, Client = instance, Options = options });
                repo.Remove(si);
                return 0;
            });

        // ------------------------------------------------------------ methods

        public CimMethodResult InvokeMethod(CimInstance instance, string methodName, CimMethodParametersCollection methodParameters)
            => InvokeMethod(instance?.CimSystemProperties.Namespace, instance, methodName, methodParameters, null);

        public CimMethodResult InvokeMethod(string namespaceName, CimInstance instance, string methodName,
                                            CimMethodParametersCollection methodParameters, CimOperationOptions options = null)
            => Run(() =>
            {
                StoredInstance si = repo.Find(namespaceName, instance);
                return Dispatch.Invoke(NewCall(namespaceName, si.Class, si, methodName, methodParameters, options));
            });

        public CimMethodResult InvokeMethod(string namespaceName, string className, string methodName,
                                            CimMethodParametersCollection methodParameters, CimOperationOptions options = null)
            => Run(() => Dispatch.Invoke(NewCall(namespaceName, repo.GetClass(namespaceName, className), null, methodName, methodParameters, options)));

        private MethodCall NewCall(string ns, StoredClass cls, StoredInstance target, string method,
                                   CimMethodParametersCollection parameters, CimOperationOptions options)
        {
            var call = new MethodCall { Repo = repo, Namespace = Repository.NormalizeNamespace(ns), Class = cls, Target = target, Method = method, Options = options };
            if (parameters != null)
                foreach (CimMethodParameter p in parameters) call.InParams[p.Name] = CimValues.Unwrap(p.Value);
            return call;
        }
    }
}
