/*
 * Runs the chosen diagnostic tests on one or more Intel adapters and writes each test's result
 * instances to the pipeline. BeginProcessing checks admin rights and opens the root\intelncs2
 * query object. ProcessRecord validates -Name against -Adapter, then calls SetCommonVariables.
 * That method resolves the adapters, drops third-party ones and those in recovery or safe mode,
 * and turns -Test into the numeric code GetDiagnosticTests receives. The remaining adapters' tests
 * run in turn, with failures reported per adapter, and a third-party message follows at the end.
 */
using System.Collections.Generic;
using System;
using System.Net.Sockets;
using System.Security;
using System.Management;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.Adapter
{
    #region TestIntelNetDiagnostics
    [Cmdlet(VerbsDiagnostic.Test, "IntelNetDiagnostics", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class TestIntelNetDiagnostics : PSCmdlet
    {
        #region Variables
        /// <summary>
        /// Rebuilt by SetCommonVariables on every ProcessRecord call, so adapters from earlier
        /// pipeline records are not rerun.
        /// </summary>
        private List<CimInstance> AdapterList = new List<CimInstance>();
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        /// <summary>
        /// Numeric test code taken from diagTests; valid only after SetCommonVariables has run.
        /// </summary>
        int iTest = 0;
        #endregion
        #region Parameters
        #region Common
        CimInstance[] Input_Piped_Adapters;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter { get { return Input_Piped_Adapters; } set { Input_Piped_Adapters = value; } }
        string[] szInput_Name = null;
        [Parameter(ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name { get { return this.szInput_Name; } set { this.szInput_Name = value; } }
        #endregion
        #region Get
        string szInput_Test = null;
        /// <summary>
        /// The names match the ValidateSet on Test, so Enum.Parse below always finds one; the
        /// numeric values are what GetDiagnosticTests receives.
        /// </summary>
        enum diagTests
        {
            Hardware = 1,
            Connection = 4,
            Cable = 2,
            All = 10
        };
        [Parameter(Mandatory = true, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        [ValidateSet("Hardware", "Connection", "Cable", "All")]
        public string Test { get { return this.szInput_Test; } set { this.szInput_Test = value; } }
        #endregion
        #endregion

        #region Cmdlet Overrides

        protected override void BeginProcessing()
        {
            if (CommonCode.AdminCheck() == false)
                throw (new Exception(OutputMessages.InvalidPrivileges));

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            #region Check for Invalid or Conflicting parameters in the PSCmdlet. Only use this if all the parameters are "passed"
            CheckForConflictingParameters();
            #endregion

            SetCommonVariables();

            foreach (CimInstance iAdapter in AdapterList)
            {
                //Get a list of tests avail
                List<CimInstance> DiagnosticInstances = IntelNetQueryObject.GetDiagnosticTests(iAdapter, iTest);
                // Only an error is written here; the loop below then runs zero times, and
                // processing goes on with the next adapter.
                if (DiagnosticInstances.Count == 0) // Adapter doesn't support diagnostic Tests
                {
                    WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.CannotRunTest, ((iAdapter.CimInstanceProperties["Name"].Value)))), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, iAdapter));
                }

                // One failing test ends the remaining tests for this adapter only; results already
                // written stay in the pipeline.
                try
                {
                    foreach (CimInstance iInstance in DiagnosticInstances)
                    {
                        CimInstance[] DiagnosticResult = IntelNetQueryObject.RunDiagnosticTest(iAdapter, iInstance);
                        // true enumerates the result array, so each result instance is written
                        // separately.
                        WriteObject(DiagnosticResult, true);
                    }
                }
                catch
                {
                    WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.FailedToRunTest, ((iAdapter.CimInstanceProperties["Name"].Value)).ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, iAdapter));
                }
                finally
                {
                    // Runs after each adapter, whether its tests passed, failed or were never
                    // found.
                    IntelNetQueryObject.CleanUp();
                }
            }

            // Called once per record after all adapters, even when the third-party list is empty.
            PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, false);
        }

        #endregion

        #region Common Functions
        protected void CheckForConflictingParameters()
        {
            //Validate the input
            if (CommonCode.MutuallyExclusive(false, new object[] { szInput_Name, Input_Piped_Adapters }) == false)
            {
                throw (new Exception(OutputMessages.InvalidParameterSet));
            }
        }
        protected void SetCommonVariables()
        {
            #region Adapter Information Gathering
            // Passed as a list so GetAdapterObjects can add each name or object it could not
            // resolve; each entry then gets a FailedToFindAdapter error, while the adapters it
            // found still run.
            List<object> Invalid_Adapter = new List<object>();
            List<object> AdapterInRecoveryModeList = new List<object>();
            List<object> AdapterInSafeModeList = new List<object>();
            AdapterList = IntelNetQueryObject.GetAdapterObjects(true, Invalid_Adapter, szInput_Name, Input_Piped_Adapters);

            AdapterList = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(AdapterList, ThirdPartyAdapterList);

            foreach (object Adapter in Invalid_Adapter)
                WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));

            foreach (CimInstance iAdapter in AdapterList)
            {
                //Validate the Library's Current State
                //You can't do anything if in "Recovery", "Safe Mode" and operations to "Adapters" won't be allowed in "Rollback"
                long iStateBitMask = CommonCode.GetAdapterStateBitmask(IntelNetQueryObject, iAdapter);
                // Recovery mode excludes the adapter with an error. Otherwise, rollback mode only
                // warns, and safe mode excludes the adapter with an error.
                if ((iStateBitMask & (Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT)) == Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT)
                {
                    AdapterInRecoveryModeList.Add(iAdapter);
                    WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.DeviceInRecoveryMode, ((iAdapter.CimInstanceProperties["Name"].Value)).ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, iAdapter));
                }
                else
                {
                    if ((iStateBitMask & (Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT)) == Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT)
                    {
                        WriteWarning(OutputMessages.DeviceInRollbackMode);
                    }
                    if ((iStateBitMask & (Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT)) == Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT)
                    {
                        AdapterInSafeModeList.Add(iAdapter);
                        WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.DeviceInSafeMode, ((iAdapter.CimInstanceProperties["Name"].Value)).ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, iAdapter));
                    }
                }
            }

            // Removal waits until after the loop, because changing AdapterList while enumerating
            // it would throw.
            foreach (CimInstance iAdapter in AdapterInSafeModeList)
            {
                AdapterList.Remove(iAdapter);
            }

            foreach (CimInstance iAdapter in AdapterInRecoveryModeList)
            {
                AdapterList.Remove(iAdapter);
            }
            #endregion

            // The parse ignores case, so "cable" yields Cable and iTest becomes 2; it is done last
            // so the code is ready before ProcessRecord loops over the adapters.
            iTest = Convert.ToInt32(Enum.Parse(typeof(diagTests), szInput_Test, true));
        }
        #endregion
    }
    #endregion
}
