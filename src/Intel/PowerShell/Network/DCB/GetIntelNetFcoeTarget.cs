using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.DCB
{
    /// <summary>
    /// <para type="synopsis">Returns the FCoE targets discovered on the specified Intel adapter(s).</para>
    /// 
    /// <para type="description">The Get-IntelNetFcoeTarget cmdlet returns the FCoE targets discovered on a specified set of Intel adapters.</para>
    /// 
    /// </summary>
    /// 
    /// <example>
    ///   <code>PS C:\>Get-IntelNetFcoeTarget</code>
    ///   <para>This example returns all FCoE targets from all Intel adapters in the system.</para>
    /// </example>
    /// 
    /// <example>
    ///   <code>PS C:\> Get-IntelNetFcoeTarget -Name "Intel(R) Ethernet 10G 2P X540-t Adapter"</code>
    ///   <para>This example returns all FCoE targets from all Intel adapters named "Intel(R) Ethernet 10G 2P X540-t Adapter" in the system.</para>
    /// </example>
    /// 
    /// <example>
    ///   <code>PS C:\> $ada = Get-IntelNetAdapter -DeviceID PCI\VEN_8086&DEV_1521&SUBSYS_00068086&REV_01\04026D414D3BAA
    ///           PS C:\> Get-IntelNetFcoeTarget -Adapter $ada</code>
    ///   <para>This example returns all FCoE targets from the provided Intel adapter.</para>
    /// </example>
    [Cmdlet(VerbsCommon.Get, "IntelNetFcoeTarget", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetFcoeTarget : PSCmdlet
    {
        #region Internal Members

        // ##################################################
        // # List of objects of the type you wish to operate on.
        // ##################################################
        private List<CimInstance> AdapterList = new List<CimInstance>();


        // ##################################################
        // # WMI Query object.
        // ##################################################
        private IntelNetWMIQuery IntelNetQueryObject = null;

        #endregion


        #region Cmdlet Parameters

        // Name
        private string[] szInput_Name = null;

        // Adapter
        private CimInstance[] Input_Adapter;

        // Port
        private CimInstance[] Input_Port = null;

        private string[] szInput_WWPN = null;


        /// <summary><para type="description">&lt;Adapter DeviceID, &gt;PARAMVALUE: Adapter DeviceID</para></summary>
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        public CimInstance[] Adapter
        {
            get { return Input_Adapter; }
            set
            {
                Input_Adapter = value;
            }
        }

        /// <summary><para type="description">&lt;Name&gt;PARAMVALUE: Name</para></summary>
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false)]
        public string[] Name
        {
            get { return szInput_Name; }
            set
            {
                szInput_Name = value;
            }
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string[] WorldWidePortName
        {
            get
            {
                return szInput_WWPN;
            }
            set
            {
                szInput_WWPN = value;
            }
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Port
        {
            get
            {
                return Input_Port;
            }
            set
            {
                Input_Port = value;
            }
        }

        #endregion


        #region Cmdlet Overrides

        /// <summary>
        /// Runs once before any input. The query object made here is reused by every ProcessRecord
        /// call, so it must exist before the first record arrives.
        /// </summary>
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck(); // ## Call BEFORE ConfigureInstallCheck. Most import if installcheck requires elevation.
            CommonCode.FCoEInstallCheck();
            // ##################################################
            // # Create WMI Query Object.
            // ##################################################
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        /// <summary>
        /// Runs once per pipeline input. The adapter list is rebuilt each time, so each piped
        /// Adapter value is handled on its own.
        /// </summary>
        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance Adapter in AdapterList)
            {
                // ##################################################
                // # Capability Check
                // ##################################################
                if (!CommonCode.IsCapabilityPresent(Adapter, (Int32)CommonCode.IntelNetAdapterCapability.FCoE))
                {
                    // An error is reported only when the caller picked adapters by Name or
                    // Adapter. When no selection is made, or only Port is given, adapters without
                    // FCoE are skipped silently, so listing all adapters does not flood errors for
                    // non-FCoE hardware.
                    if (szInput_Name != null || Input_Adapter != null)
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                    continue;
                }

                // ##################################################
                // # Main processing
                // ##################################################
                List<CimInstance> QueryObjects = new List<CimInstance>();

                // ##################################################
                // # All Targets on the Adapter
                // ##################################################
                IntelNetWMIQuery.WhereObject WhereObj = new IntelNetWMIQuery.WhereObject();
                // WhereProp, WhereValue and WhereOp are parallel arrays: entry i of each forms one
                // condition, so all three must keep the same length.
                WhereObj.WhereProp = new string[] { "DeviceID" };
                WhereObj.WhereValue = new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString() };
                WhereObj.WhereOp = new string[] { "=" };

                // Each supplied WWPN is matched against WorldWidePortName with the WQL "like"
                // operator rather than "=", so a value may carry % or _ patterns.
                if (szInput_WWPN != null)
                {
                    WhereObj.WhereValueArrayProp = "WorldWidePortName";
                    WhereObj.WhereValueArray = szInput_WWPN;
                    WhereObj.WhereValueArrayOp = "like";
                }

                QueryObjects.AddRange(IntelNetQueryObject.WQLSelectQuery("IANet_FCoETarget", IntelNetQueryObject.WQLWhereFormat(WhereObj)));

                // ##################################################
                // # Filter by specified Port
                // ##################################################
                if (Input_Port != null)
                {
                    // Targets are collected per port here. The result replaces QueryObjects
                    // entirely, so if no given port belongs to this adapter, nothing is written
                    // for it.
                    List<CimInstance> LocalList = new List<CimInstance>();

                    foreach (CimInstance Item in Input_Port)
                    {
                        // An invalid item is reported and skipped. The remaining ports in the
                        // array are still processed.
                        if (!CommonCode.ValidateClass(Item, "IANet_FCoEPort"))
                        {
                            WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Port")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Port));
                            continue;
                        }

                        // ##################################################
                        // # The port doesn't belong to this Adapter.
                        // ##################################################
                        if (!Item.CimInstanceProperties["DeviceID"].Value.ToString().Equals(Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            // The same Port array is checked against every adapter, so ports of
                            // other adapters are skipped silently here rather than reported.
                            continue;
                        }
                        
                        // ##################################################
                        // # Get all the targets this specifiec port is
                        // # associated with.
                        // ##################################################
                        List<CimInstance> PortTargetsList = new List<CimInstance>();
                        foreach (CimInstance target in QueryObjects)
                        {
                            // The match relies on the target's Port property holding the same
                            // object path string that GetObjectPath returns for the port. The
                            // comparison ignores case.
                            if (target.CimInstanceProperties["Port"].Value.ToString().Equals(IntelNetQueryObject.GetObjectPath(Item, true), StringComparison.OrdinalIgnoreCase))
                                PortTargetsList.Add(target);
                        }
                        // ##################################################
                        // # Remove any previous targets added form
                        // # the port specified in Port[].
                        // ##################################################
                        List<CimInstance> NonConflictingPortTargetsList = new List<CimInstance>();
                        foreach (CimInstance PortTargets in PortTargetsList)
                        {
                            // A target already collected from an earlier entry in Port is left
                            // out, so passing the same port twice does not duplicate output.
                            if (!LocalList.Contains(PortTargets))
                                NonConflictingPortTargetsList.Add(PortTargets);
                        }


                        if (PortTargetsList.Count != 0)
                            LocalList.AddRange(NonConflictingPortTargetsList);
                    }

                    QueryObjects = LocalList;
                }

                // Passing true enumerates the list, so each target reaches the pipeline as its own
                // object rather than as one list.
                WriteObject(QueryObjects, true);
            }

            // ##################################################
            // # Cleanup
            // ##################################################
            IntelNetQueryObject.CleanUp();
        }

        #endregion


        #region Internal Functions

        /// <summary>
        /// Name, Adapter and Port may not be combined. A violation throws, which ends the cmdlet
        /// instead of writing a non-terminating error.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            if (!
                CommonCode.MutuallyExclusive(false, new object[] {
                        szInput_Name,
                        Input_Adapter, 
                        Input_Port
                    }))
                    throw new Exception(OutputMessages.InvalidParameterSet);
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            // Adapters are resolved from Name or Adapter only. Port is not used for the lookup; it
            // is applied later as a filter inside each adapter.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Adapter);
        }

        #endregion
    }
}
