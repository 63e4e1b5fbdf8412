// Stands in for the Windows identity (System.Security.Principal.WindowsIdentity, WindowsPrincipal,
// WindowsBuiltInRole): the current user counts as Administrator when the process runs as root.
using System;
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    /// <summary>
    /// Treats the current user as Administrator only when libc reports effective user id 0.
    /// </summary>
    public enum WindowsBuiltInRole
    {
        Administrator = 544,
    }

    public class WindowsIdentity : IDisposable
    {
        private WindowsIdentity(string name, bool isRoot) { Name = name; IsRoot = isRoot; }

        public string Name { get; }
        internal bool IsRoot { get; }

        /// <summary>
        /// Name here lacks the domain prefix that the real class gives.
        /// </summary>
        public static WindowsIdentity GetCurrent() => new WindowsIdentity(Environment.UserName, EffectiveUserId() == 0);

        public void Dispose() { }

        [DllImport("libc", EntryPoint = "geteuid")]
        private static extern uint geteuid();

        private static long EffectiveUserId()
        {
            try { return geteuid(); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return -1; }
        }
    }

    public class WindowsPrincipal
    {
        public WindowsPrincipal(WindowsIdentity ntIdentity)
        {
            Identity = ntIdentity ?? throw new ArgumentNullException(nameof(ntIdentity));
        }

        public WindowsIdentity Identity { get; }

        /// <summary>Administrator: running as root.</summary>
        public bool IsInRole(WindowsBuiltInRole role)
            => role == WindowsBuiltInRole.Administrator && Identity.IsRoot;
    }
}
