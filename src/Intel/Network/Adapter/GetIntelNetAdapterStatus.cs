/*
 * Implements a PowerShell cmdlet that reports one of four kinds of status (FCoE, DCB,
 * virtualization or general) for network adapters read through WMI. BeginProcessing checks for
 * admin rights and creates the shared query object, which every later step depends on. For each
 * pipeline record, ProcessRecord resolves the target adapters into AdapterList, reports and drops
 * adapters in recovery or safe mode, and then passes each remaining adapter to the handler chosen
 * by Status. A handler that finds a required capability missing writes an error only when the
 * caller picked adapters by Name or Adapter; otherwise it skips that adapter silently.
 */
namespace Intel.Network.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.Management.Automation;
    using Microsoft.Management.Infrastructure;

    [Cmdlet(VerbsCommon.Get, "IntelNetAdapterStatus",
        SupportsShouldProcess = false,
        ConfirmImpact = ConfirmImpact.None,
        DefaultParameterSetName = "NameAndPass")]
    public class GetIntelNetAdapterStatus : PSCmdlet
    {
        /// <summary>
        /// Replaced on every ProcessRecord call by SetCommonVariablesAndCheckForConflicts, then
        /// pruned of recovery-mode and safe-mode adapters before the status handlers walk it.
        /// </summary>
        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Stays null until BeginProcessing runs; adapter lookup, state checks and all four status
        /// handlers share this one instance across records.
        /// </summary>
        private IntelNetWMIQuery IntelNetQueryObject = null;


        /// <summary>
        /// Null when Name is not given; the handlers test this field and Input_Adapter to decide
        /// whether a missing capability is an error or a silent skip.
        /// </summary>
        private string[] szInput_Name = null;


        /// <summary>
        /// Null when Adapter is not bound, either directly or from the pipeline.
        /// </summary>
        private CimInstance[] Input_Adapter = null;

        /// <summary>
        /// Specifies the adapter(s) to be altered
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter
        {
            get { return this.Input_Adapter; }
            set { this.Input_Adapter = value; }
        }

        /// <summary>
        /// Specifies a name of an Adapter to alter
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name
        {
            get { return this.szInput_Name; }
            set { this.szInput_Name = value; }
        }

        /// <summary>
        /// ValidateSet limits the value to four names, and ProcessRecord compares it after ToUpper,
        /// so input such as "dcb" still selects the "DCB" branch.
        /// </summary>
        private string szInput_Status = null;

        /// <summary>
        /// Specifies status type to get 
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        [ValidateSet("FCoE", "DCB", "Virtualization", "General")]
        public string Status
        {
            get { return this.szInput_Status; }
            set { this.szInput_Status = value; }
        }

        /// <summary>
        /// Runs once before any record; throwing here stops the cmdlet before a query object
        /// exists.
        /// </summary>
        protected override void BeginProcessing()
        {
            if (!CommonCode.AdminCheck())
            {
                throw new Exception(OutputMessages.InvalidPrivileges);
            }

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        /// <summary>
        /// Order per record: resolve and filter adapters, run the FCoE check and warning once,
        /// dispatch each adapter, and write the DCB install warning after all the DCB output.
        /// </summary>
        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            // Placed before the adapter loop, so the FCoE warning is written once per pipeline
            // record rather than once per adapter.
            if (szInput_Status.ToUpper() == "FCOE")
            {
                CommonCode.FCoEInstallCheck();

                WriteWarning(OutputMessages.FCoEWarning);
            }

            foreach (CimInstance Adapter in AdapterList)
            {
                switch (szInput_Status.ToUpper())
                {
                    case "FCOE":
                        FCoEStatus(Adapter);
                        break;
                    case "DCB":
                        DCBStatus(Adapter);
                        break;
                    case "VIRTUALIZATION":
                        VirtualizationStatus(Adapter);
                        break;
                    case "GENERAL":
                        AdapterStatus(Adapter);
                        break;
                    // After ToUpper, every value allowed by ValidateSet matches one of the four
                    // cases above.
                    default:
                        break;
                }
            }

            // Checked after the adapters are processed, so the not-installed warning follows any
            // DCB settings already written.
            if (szInput_Status.ToUpper().Equals("DCB") && !CommonCode.DCBInstallCheck())
            {
                WriteWarning(OutputMessages.DCBNotInstalled);
            }
        }

        /// <summary>
        /// Copies selected properties of the adapter instance into a new AdapterStats object,
        /// pairing each numeric code with its display string, and writes it.
        /// </summary>
        protected void AdapterStatus(CimInstance Adapter)
        {
            AdapterStats StatsObject = new AdapterStats();

            StatsObject.Name = Adapter.CimInstanceProperties["Name"].Value;
            StatsObject.LinkStatus = Adapter.CimInstanceProperties["SpeedString"].Value;

            StatsObject.MediaType = Adapter.CimInstanceProperties["MediaType"].Value;
            StatsObject.MediaTypeString = Adapter.CimInstanceProperties["MediaTypeString"].Value;

            StatsObject.DeviceStatus = Adapter.CimInstanceProperties["DeviceStatus"].Value;
            StatsObject.DeviceStatusString = Adapter.CimInstanceProperties["DeviceStatusString"].Value;

            StatsObject.Temperature = Adapter.CimInstanceProperties["Temperature"].Value;
            StatsObject.TemperatureString = Adapter.CimInstanceProperties["Temperaturestring"].Value;

            StatsObject.EEE = Adapter.CimInstanceProperties["EEE"].Value;
            StatsObject.EEEString = Adapter.CimInstanceProperties["EEEString"].Value;

            // Passing true asks PowerShell to enumerate a collection; a single AdapterStats object
            // is written as one item.
            WriteObject(StatsObject, true);
        }

        

        /// <summary>
        /// Writes the FCoE statistics instances for one adapter, matched on its DeviceID, after
        /// confirming that the adapter reports FCoE capability.
        /// </summary>
        protected void FCoEStatus(CimInstance Adapter)
        {
            if (!(CommonCode.IsCapabilityPresent(Adapter, Constants.SUPPORTS_FCOE)))
            {
                // If the adapter was not chosen explicitly it was picked up by a listing of all
                // adapters, so an unsupported one is skipped without an error.
                if (szInput_Name != null || Input_Adapter != null)
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID,
                                                ErrorCategory.InvalidOperation, Adapter));
                }
                return;
            }

            // One condition, so no combining operator is passed (null); for DeviceID D the clause
            // compares DeviceID = D.
            string WhereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "DeviceID" },
                                                                     new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString() },
                                                                     new string[] { "=" }, null);

            WriteObject(IntelNetQueryObject.WQLSelectQuery("IANet_FCoEStatistics", WhereClause, -1), true);

        }

        /// <summary>
        /// Writes the adapter's DCB-group settings as DcbSetting objects, then turns any DCB
        /// warning bits on the adapter into warning messages.
        /// </summary>
        protected void DCBStatus(CimInstance Adapter)
        {
            if (!(CommonCode.IsCapabilityPresent(Adapter, Constants.SUPPORTS_DCB)))
            {
                if (szInput_Name != null || Input_Adapter != null)
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.DCBRequired), OutputMessages.GenericQuailifiedErrorID,
                                                ErrorCategory.InvalidOperation, Adapter));
                }
                return;
            }


            // Two conditions use one combining operator: ParentId equals the adapter's DeviceID
            // AND GroupId equals the DCB group constant.
            string WhereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "GroupId" },
                                                                     new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), Constants.DCB_GROUP_ID },
                                                                     new string[] { "=", "=" },
                                                                     new string[] { "AND" });
            CimInstance[] items = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", WhereClause, -1);

            foreach (CimInstance item in items)
            {
                DcbSetting AdapterSetting = new DcbSetting();

                AdapterSetting.Name = item.CimInstanceProperties["Name"].Value;
                AdapterSetting.DisplayName = item.CimInstanceProperties["DisplayName"].Value;
                AdapterSetting.DisplayValue = item.CimInstanceProperties["DisplayValue"].Value;

                WriteObject(AdapterSetting, true);

            }

            // Any exception in the warning lookup ends the warning step without an error record;
            // the settings already written stay as the output.
            try
            {
                string DisplayName = "";

                UInt64 Warnings = IntelNetQueryObject.GetAdapterWarnings(Adapter, Constants.NCS_WMI_FILTER_DCB_HARDENING);

                // Each flag is tested on its own, so if both bits are set, two warnings are
                // written, each prefixed with the adapter's original display name and a colon.
                if ((Warnings & Constants.ADAPTER_WARN_LLDP_AGENT_DISABLED) == Constants.ADAPTER_WARN_LLDP_AGENT_DISABLED)
                {
                    DisplayName = Adapter.CimInstanceProperties["OriginalDisplayName"].Value.ToString();
                    string WarningMsg = DisplayName + OutputMessages.Colon + " " + OutputMessages.DCBWarnLLDPMsg;

                    WriteWarning(WarningMsg);
                }

                if ((Warnings & Constants.ADAPTER_WARN_DCB_SPEED_INCOMPATIBLE) == Constants.ADAPTER_WARN_DCB_SPEED_INCOMPATIBLE)
                {
                    DisplayName = Adapter.CimInstanceProperties["OriginalDisplayName"].Value.ToString();
                    string WarningMsg = DisplayName + OutputMessages.Colon + " " + OutputMessages.DCBWarnLinkSpeedMsg;

                    WriteWarning(WarningMsg);

                }
            }
            catch
            {
            }
            finally
            {
                // Runs for every DCB adapter, whether or not the warning lookup threw.
                IntelNetQueryObject.CleanUp();
            }
        }

        /// <summary>
        /// Requires VMQ to be present and enabled (CurrentValue not "0"), writes the VMQ vPorts,
        /// then also writes SR-IOV vPorts only when SR-IOV is likewise present and enabled.
        /// </summary>
        protected void VirtualizationStatus(CimInstance Adapter)
        {

            // This one WhereObject is reused for the SR-IOV lookup; all four of its arrays are
            // reassigned there.
            IntelNetWMIQuery.WhereObject WhereObject = new IntelNetWMIQuery.WhereObject();

            WhereObject.WhereProp = new String[] { "ParentId", "RegistryKeyword" };
            WhereObject.WhereValue = new String[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), "*VMQ" };
            WhereObject.WhereOp = new String[] { "=", "=" };
            WhereObject.WhereComboOp = new String[] { "AND" };

            // CommonCode.First yields the single *VMQ setting, or null if the query found none;
            // both null and "0" count as VMQ being unavailable.
            CimInstance VmqCapability = CommonCode.First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", IntelNetQueryObject.WQLWhereFormat(WhereObject), -1));
            if (VmqCapability == null || VmqCapability.CimInstanceProperties["CurrentValue"].Value.ToString() == "0")
            {
                if (szInput_Name != null || Input_Adapter != null)
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.VMQRequired), OutputMessages.GenericQuailifiedErrorID,
                                                ErrorCategory.InvalidOperation, Adapter));
                }
                return;
            }

            // Fetches all of this adapter's settings once; GetVMQvPorts and GetSRIOVvPorts both
            // use the same array.
            String whereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId" }, new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString() }, new string[] { "=" }, null);
            CimInstance[] AdapterSettings = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", whereClause, -1);

            WriteObject(IntelNetQueryObject.GetVMQvPorts(AdapterSettings), true);


            WhereObject.WhereProp = new String[] { "ParentId", "RegistryKeyword" };
            WhereObject.WhereValue = new String[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), "*SRIOV"};
            WhereObject.WhereOp = new String[] { "=", "=" };
            WhereObject.WhereComboOp = new String[] { "AND" };

            CimInstance SRIOVCapability = CommonCode.First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", IntelNetQueryObject.WQLWhereFormat(WhereObject), -1));
            // Unlike the VMQ check, a missing or disabled SR-IOV setting writes no error, even for
            // an explicitly chosen adapter; the VMQ output stands.
            if (SRIOVCapability == null || SRIOVCapability.CimInstanceProperties["CurrentValue"].Value.ToString() == "0")
            {
                return;
            }

            WriteObject(IntelNetQueryObject.GetSRIOVvPorts(AdapterSettings), true);
        }

        /// <summary>
        /// If CommonCode.MutuallyExclusive rejects the Name and Adapter values, the exception ends
        /// the record before any adapter lookup.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            if (!CommonCode.MutuallyExclusive(false, szInput_Name, Input_Adapter))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        /// <summary>
        /// Checks the parameters, resolves adapters, reports unmatched inputs, then sorts adapters
        /// by their state bitmask: recovery mode and safe mode each give an error and drop the
        /// adapter, while rollback mode only warns and keeps it.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            List<Object> InvalidAdapterList = new List<Object>();
            List<Object> RecoveryModeAdapterList = new List<Object>();
            List<Object> SafeModeAdapterList = new List<Object>();

            // InvalidAdapterList starts empty and is passed in; each entry it holds afterwards is
            // reported below as an adapter that was not found.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(true, InvalidAdapterList, szInput_Name, Input_Adapter);

            foreach (Object o in InvalidAdapterList)
            {
                WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter), OutputMessages.GenericQuailifiedErrorID,
                                            ErrorCategory.InvalidOperation, o));
            }

            foreach (CimInstance a in AdapterList)
            {
                Int64 Mode = CommonCode.GetAdapterStateBitmask(IntelNetQueryObject, a);

                // Recovery mode takes priority: when this bit is set, the rollback and safe-mode
                // bits are not examined, so the adapter gets exactly one error.
                if ((Mode & Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT) == Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT)
                {
                    RecoveryModeAdapterList.Add(a);
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.DeviceInRecoveryMode, a.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID,
                                            ErrorCategory.InvalidOperation, a));
                }
                else
                {
                    if ((Mode & Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT) == Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT)
                    {
                        WriteWarning(OutputMessages.DeviceInRollbackMode);
                    }

                    if ((Mode & Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT) == Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT)
                    {
                        SafeModeAdapterList.Add(a);
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.DeviceInSafeMode, a.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID,
                                            ErrorCategory.InvalidOperation, a));
                    }
                }

            }

            // Removal happens after the loop because removing items from AdapterList while the
            // foreach above enumerates it would throw InvalidOperationException.
            foreach (CimInstance a in SafeModeAdapterList)
            {
                AdapterList.Remove(a);
            }

            foreach (CimInstance a in RecoveryModeAdapterList)
            {
                AdapterList.Remove(a);
            }
        }

    }
}
