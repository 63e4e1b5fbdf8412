/*
 * A PowerShell cmdlet that makes one Intel network adapter blink its identify LED for a chosen
 * number of seconds. BeginProcessing checks for admin rights and opens a WMI query object on the
 * root\intelncs2 namespace, which every later record then uses. For each record,
 * SetCommonVariablesAndCheckForConflicts turns the Name or piped adapter into ciAdapter, or sets
 * it to null for third-party adapters and for adapters in recovery or safe mode. ProcessRecord
 * then rejects disabled or low-power devices, an out-of-range Seconds value and adapters without
 * identify support. It turns the LED on, sleeps for the same span and turns the LED off with a
 * zero duration, cleaning up the query object whether or not the blink fails.
 */
using System;
using System.Management.Automation;
using System.Security.Principal;
using Microsoft.Management.Infrastructure;
using System.Collections.Generic;

namespace Intel.Network.Adapter
{
    /// <summary>
    /// Registered as Test-IntelNetIdentifyAdapter; with SupportsShouldProcess false, PowerShell
    /// adds no -WhatIf or -Confirm parameters.
    /// </summary>
    [Cmdlet(VerbsDiagnostic.Test, "IntelNetIdentifyAdapter", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class TestIntelNetIdentifyAdapter : PSCmdlet
    {
        /// <summary>
        /// Set again on every ProcessRecord call; null means the current record has nothing left to
        /// blink.
        /// </summary>
        private CimInstance ciAdapter = null; //The current adapter we are processing

        /// <summary>
        /// A field rather than a local, so third-party adapters found in earlier records stay in
        /// the list and are reported again whenever a later record also ends with ciAdapter null.
        /// </summary>
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>(); //List we aggregate all the third party NICS in during name validation.
        private IntelNetWMIQuery IntelNetQueryObject = null; //Object to hold all of our WMI instances, references are then passed to the things we execute.

        private string szInput_Name = null;
        /// <summary>Adapter to blick</summary>
        private CimInstance Input_Piped_Adapters;
        /// <summary>Number of seconds to blink</summary>
        private UInt16 iInput_Seconds = 0;

        /// <summary>Adapter to blick</summary>
        [ValidateNotNullOrEmpty()]
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public CimInstance Adapter
        {
            set
            {
                Input_Piped_Adapters = value;
            }
            get
            {
                return Input_Piped_Adapters;
            }
        }
        /// <summary>Friendly name of the adapter to blink</summary>
        [ValidateNotNullOrEmpty()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public string Name
        {
            set
            {
                szInput_Name = value;
            }
            get
            {
                return szInput_Name;
            }
        }
        /// <summary>Number of seconds to blink</summary>
        [ValidateNotNullOrEmpty()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public UInt16 Seconds
        {
            set
            {
                iInput_Seconds = value;
            }
            get
            {
                return iInput_Seconds;
            }
        }

        /// <summary>Called once at the start of the command to do startup validation</summary>
        protected override void BeginProcessing()
        {
            // Runs once before any record; throwing here ends the command before the query object
            // exists.
            if (!CommonCode.AdminCheck())
                throw (new System.Exception(OutputMessages.InvalidPrivileges));
            
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        /// <summary>Executes once for each adapter that is piped in and based on the parameter checking turns that adapter into a CIM instance</summary>
        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();
            // Null covers both a third-party adapter and one rejected for recovery or safe mode;
            // both paths show the third-party message.
            if (ciAdapter == null)
            {
                PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, false);
                return;
            }

            
            if (CommonCode.IsDisabled(ciAdapter))
            {
                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.CannotRunTest, ciAdapter.CimInstanceProperties["Name"].Value)), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, ciAdapter));
                return;
            }
            
            if (CommonCode.IsLowPower(ciAdapter.CimInstanceProperties["DeviceID"].Value.ToString(), IntelNetQueryObject))
            {
                WriteError(new ErrorRecord(new Exception(OutputMessages.DeviceLowPower), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, Adapter));
                return;
            }
            
            // The check runs per record and only after the adapter checks. Omitting Seconds leaves
            // it at 0, which fails, so callers must pass 1 to 120. A throw here ends the whole
            // pipeline instead of writing a per-adapter error.
            if (iInput_Seconds > 120 || iInput_Seconds < 1)
                throw new System.Exception(String.Format(OutputMessages.InvalidParamter, "Seconds", "integer"));

            // A missing identify capability also throws, stopping the pipeline rather than
            // skipping just this adapter.
            if (!CommonCode.IsCapabilityPresent(ciAdapter, Constants.SUPPORTS_IDENTIFY_ADAPTER))
                throw (new System.Exception(OutputMessages.UnsupportedTest));

            try
            {
                IntelNetQueryObject.BlinkLED(ciAdapter, iInput_Seconds);
                // Blocks the pipeline for the whole blink; Seconds = 5 sleeps 5000 ms, and the 120
                // maximum gives 120000 ms, which fits easily in an int.
                System.Threading.Thread.Sleep(iInput_Seconds * 1000);
                // A zero duration is sent after the sleep to stop the LED.
                IntelNetQueryObject.BlinkLED(ciAdapter, 0);
            }

            catch (Exception CmdLetEx)
            {
                // Writes the underlying message straight to the host console, while the error
                // record carries only the generic failure text.
                Console.WriteLine(CmdLetEx.Message);
                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToRunTest, ciAdapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, ciAdapter));
                return;
            }
            finally
            {
                // Runs after success or failure of the blink, but not on the earlier returns and
                // throws, which happen before the try block.
                IntelNetQueryObject.CleanUp();
            }
        }
        /// <summary>Ensure piped and 'normal' paramters are not incompatible.</summary>
        protected void CheckForConflictingParameters()
        {
            // Throws when the Name and Adapter inputs do not form an allowed combination, which
            // stops the command.
            if (!CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters))
                throw (new System.Exception(OutputMessages.InvalidParameterSet));
        }

        /// <summary>Sets our adapter path variable and checks for issues</summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            //Use our common code to create our CimInstance from our input
            Object ObjectIDForError = null;
            ciAdapter = IntelNetQueryObject.GetAdapterObject(false, ObjectIDForError, szInput_Name, Input_Piped_Adapters);

            #region THirdParty Adapter Check
            //Next do we need to handle Non-Intel adapters?
            List<CimInstance> Adapters = new List<CimInstance>();
            // The single adapter is wrapped in a list so the list-based third-party helper can be
            // reused; the list holds at most this one entry.
            Adapters.Add(ciAdapter);
            // Third-party adapters are moved into ThirdPartyAdapterList, and only the remaining
            // adapters are returned.
            Adapters = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(Adapters, ThirdPartyAdapterList);
            if (Adapters.Count == 0)
            {
                ciAdapter = null;
                return;
            }
            #endregion

            #region Error Checking and Remove Adapters With Errors from collection of things
            //Finally intersect with our known invalid things for processing based on things like name/GUID etc. 
            List<Object> ElementsInErrorRecover = new List<Object>();
            List<Object> ElementsInErrorSafe = new List<Object>();

            //Write Potential Wrning invalid Name
            if (ObjectIDForError != null)
            {
                ThrowTerminatingError(new ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, ObjectIDForError));
            }

            foreach (CimInstance ciLoopAdapter in Adapters)
            {
                Int64 AdapterBitmask = CommonCode.GetAdapterStateBitmask(IntelNetQueryObject, ciLoopAdapter);
                // Each state flag is a bit test. For example, if the recovery bit is 4 and the
                // bitmask is 6, then 6 & 4 equals 4 and InRecover is true.
                bool InRecover = (AdapterBitmask & Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT) == Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT;
                bool InSafe = (AdapterBitmask & Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT) == Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT;
                bool InRollback = (AdapterBitmask & Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT) == Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT;

                // Recovery takes precedence, so an adapter in recovery is neither warned about
                // rollback nor also listed as in safe mode.
                if (InRecover)
                {
                    ElementsInErrorRecover.Add(ciLoopAdapter);
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.DeviceInRecoveryMode, ciLoopAdapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, ciLoopAdapter));
                }
                else
                {
                    // Rollback only warns, so the adapter is still processed unless safe mode is
                    // also set.
                    if (InRollback)
                    {
                        WriteWarning(OutputMessages.DeviceInRollbackMode);
                    }
                    if (InSafe)
                    {
                        ElementsInErrorSafe.Add(ciLoopAdapter);
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.DeviceInSafeMode, ciLoopAdapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, ciLoopAdapter));
                    }
                }
            }

            // Removal happens after the loop because a List cannot be changed while foreach is
            // iterating it.
            foreach (CimInstance ciLoopAdapter in ElementsInErrorSafe)
            {
                Adapters.Remove(ciLoopAdapter);
            }

            foreach (CimInstance ciLoopAdapter in ElementsInErrorRecover)
            {
                Adapters.Remove(ciLoopAdapter);
            }

            // With one adapter at most, an empty list means it was rejected above, and the null
            // tells ProcessRecord to skip it.
            if (Adapters.Count == 0)
                ciAdapter = null;
            #endregion

        }
    }
}
