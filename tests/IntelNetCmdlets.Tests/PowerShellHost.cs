using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Xunit;

// The stand-in provider keeps one machine per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntelNetCmdlets.Tests
{
    // Imports the built module into a fresh runspace and runs cmdlets by name, as a user would.
    public sealed class PowerShellHost : IDisposable
    {
        /// <summary>
        /// One shell per host, reused by every Run, so the imported module and any script state
        /// last for the whole test.
        /// </summary>
        private readonly PowerShell Shell = PowerShell.Create();

        public Collection<PSObject> Results { get; private set; }
        public string[] Errors { get; private set; }
        public string[] Warnings { get; private set; }

        public PowerShellHost()
        {
            // Set before the import and never reset, so it stays set for every later test in the
            // process.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
            Run("Import-Module '" + Path.Combine(AppContext.BaseDirectory, "IntelNetCmdlets.dll") + "'");
            Assert.Empty(Errors);
        }

        public Collection<PSObject> Run(string script)
        {
            // Clearing commands and streams first keeps Results, Errors and Warnings to this
            // script alone. Without it, an earlier error would fail a later assertion.
            Shell.Commands.Clear();
            Shell.Streams.ClearStreams();
            Shell.AddScript(script);
            try
            {
                Results = Shell.Invoke();
                // Only non-terminating errors land here, as messages; a run that writes none gives
                // an empty array, not null.
                Errors = Shell.Streams.Error.Select(e => e.Exception.Message).ToArray();
            }
            catch (RuntimeException e)
            {
                // A terminating error ends the script with no output. Its one message is the inner
                // exception's when there is one.
                Results = new Collection<PSObject>();
                Errors = new[] { e.InnerException?.Message ?? e.Message };
            }
            Warnings = Shell.Streams.Warning.Select(w => w.Message).ToArray();
            return Results;
        }

        // Runs the script and returns one property of each CIM object written out.
        public string[] Values(string script, string property)
        {
            // The parentheses let the whole pipeline finish before its output is piped on.
            // Interpolation turns a null value into "" and joins an array with spaces, so
            // @('5','6','7') reads as "5 6 7". Each object must be a CIM instance.
            return Run("(" + script + ") | ForEach-Object { \"$($_.CimInstanceProperties['" + property + "'].Value)\" }")
                .Select(r => r.ToString()).ToArray();
        }

        public void Dispose()
        {
            Shell.Dispose();
        }
    }
}
