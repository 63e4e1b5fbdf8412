using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.DCB
{
    /// <summary>
    /// <para type="synopsis">Returns the FCoE LUNS discovered on the specified Intel adapter(s).</para>
    /// 
    /// <para type="description">The Get-IntelNetFcoeLun cmdlet returns the FCoE LUNS discovered on a specified set of Intel adapters.</para>
    /// 
    /// </summary>
    /// 
    /// <example>
    ///   <code>PS C:\>Get-IntelNetFcoeLun</code>
    ///   <para>This example returns all FCoE LUNs from all Intel adapters in the system.</para>
    /// </example>
    /// 
    /// <example>
    ///   <code>PS C:\> Get-IntelNetFcoeLun -Name "Intel(R) Ethernet 10G 2P X540-t Adapter"</code>
    ///   <para>This example returns all FCoE LUNs from all Intel adapters named "Intel(R) Ethernet 10G 2P X540-t Adapter" in the system.</para>
    /// </example>
    /// 
    /// <example>
    ///   <code>PS C:\> $ada = Get-IntelNetAdapter -DeviceID PCI\VEN_8086&DEV_1521&SUBSYS_00068086&REV_01\04026D414D3BAA
    ///           PS C:\> Get-IntelNetFcoeLun -Adapter $ada</code>
    ///   <para>This example returns all FCoE LUNs from the provided Intel adapter.</para>
    /// </example>
    [Cmdlet(VerbsCommon.Get, "IntelNetFcoeLun", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetFcoeLun : PSCmdlet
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

        // Target
        private CimInstance[] Input_Target = null;

        /// <summary>
        /// LUN IDs are matched with "=" against the ID property. Unlike the like filters in the
        /// other FCoE cmdlets, each value must match exactly.
        /// </summary>
        private string[] szInput_ID = null;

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

        /// <summary><para type="description">&lt;Target&gt;PARAMVALUE: Port</para></summary>
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false)]
        public CimInstance[] Target
        {
            get
            {
                return Input_Target;
            }
            set
            {
                Input_Target = value;
            }
        }

        /// <summary><para type="description">&lt;ID&gt;PARAMVALUE: LUN ID</para></summary>
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false)]
        public string[] ID
        {
            get
            {
                return szInput_ID;
            }
            set
            {
                szInput_ID = value;
            }
        }

        #endregion


        #region Cmdlet Overrides

        protected override void BeginProcessing()
        {
            // This runs once per invocation, before the first ProcessRecord.
            CommonCode.AdminCheck(); // ## Call BEFORE ConfigureInstallCheck. Most import if installcheck requires elevation.
            CommonCode.FCoEInstallCheck();
            // ##################################################
            // # Create WMI Query Object.
            // ##################################################
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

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
                    // With no Name or Adapter given, adapters without FCoE are skipped without an
                    // error. Naming them explicitly turns the skip into an error record.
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
                // The base filter restricts LUNs to the current adapter by DeviceID. The optional
                // ID filter below is added to the same where object.
                WhereObj.WhereProp = new string[] { "DeviceID" };
                WhereObj.WhereValue = new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString() };
                WhereObj.WhereOp = new string[] { "=" };

                if (szInput_ID != null)
                {
                    WhereObj.WhereValueArrayProp = "ID";
                    WhereObj.WhereValueArray = szInput_ID;
                    WhereObj.WhereValueArrayOp = "=";
                }

                // All of the adapter's LUNs are collected first, so the Target filter below can
                // work on them in memory.
                QueryObjects.AddRange(IntelNetQueryObject.WQLSelectQuery("IANet_FCoELun", IntelNetQueryObject.WQLWhereFormat(WhereObj)));

                // ##################################################
                // # Filter by specified Target
                // ##################################################
                if (Input_Target != null)
                {
                    // LocalList gathers LUNs across every given target and then replaces
                    // QueryObjects. With Target supplied, only LUNs tied to a matching target on
                    // this adapter are output. If none match, this adapter outputs nothing.
                    List<CimInstance> LocalList = new List<CimInstance>();

                    foreach (CimInstance Item in Input_Target)
                    {
                        // A non-target object is reported and skipped. Because this check sits
                        // inside the adapter loop, one bad object yields one error per adapter
                        // processed. The record carries the whole Target array, not the single
                        // item.
                        if (!CommonCode.ValidateClass(Item, "IANet_FCoETarget"))
                        {
                            WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Target")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Target));
                            continue;
                        }

                        // ##################################################
                        // # The port doesn't belong to this Adapter.
                        // ##################################################
                        if (!Item.CimInstanceProperties["DeviceID"].Value.ToString().Equals(Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            // A target whose DeviceID differs from this adapter's, compared
                            // case-insensitively, is ignored here without an error.
                            continue;
                        }

                        // ##################################################
                        // # Get all the luns this specifiec target is
                        // # associated with.
                        // ##################################################
                        List<CimInstance> TargetLunsList = new List<CimInstance>();
                        foreach (CimInstance lun in QueryObjects)
                        {
                            // A LUN belongs to the target when its Target property text equals the
                            // target's object path from GetObjectPath(Item, true), ignoring case.
                            if (lun.CimInstanceProperties["Target"].Value.ToString().Equals(IntelNetQueryObject.GetObjectPath(Item, true), StringComparison.OrdinalIgnoreCase))
                                TargetLunsList.Add(lun);
                        }

                        // ##################################################
                        // # Remove any previous luns added from the port
                        // # specified in Target[].
                        // ##################################################
                        List<CimInstance> NonConflictingTargetLunsList = new List<CimInstance>();
                        foreach (CimInstance TargetLuns in TargetLunsList)
                        {
                            // The LUN instances all come from QueryObjects. So if the same target
                            // is passed twice, its LUNs are already in LocalList and are not added
                            // again.
                            if (!LocalList.Contains(TargetLuns))
                                NonConflictingTargetLunsList.Add(TargetLuns);
                        }


                        if (TargetLunsList.Count != 0)
                            LocalList.AddRange(NonConflictingTargetLunsList);
                    }

                    QueryObjects = LocalList;
                }

                // Writes each LUN separately. An empty list writes nothing.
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
        /// Name, Adapter and Target are checked as one group. Target takes part, so it cannot be
        /// combined with Name or Adapter when MutuallyExclusive reports a conflict.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            if (!
                CommonCode.MutuallyExclusive(false, new object[] {
                        szInput_Name,
                        Input_Adapter, 
                        Input_Target
                    }))
                    throw new Exception(OutputMessages.InvalidParameterSet);
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            // Adapters are resolved only after the conflict check has passed.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Adapter);
        }

        #endregion
    }
}
