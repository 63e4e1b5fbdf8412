using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.DCB
{
    /// <summary>
    /// <para type="synopsis">Removes an FCoE virtual port from the specified Intel adapter.</para>
    /// 
    /// <para type="description">The Remove-IntelNetFcoeVirtualPort cmdlet removes an FCoE virtual port from the specified Intel adapters.</para>
    /// 
    /// </summary>
    /// 
    /// <example>
    ///   <code>PS C:\> Remove-IntelNetFcoeVirtualPort -WorldWidePortName 10:10:10:10:10:10:10:11</code>
    ///   <para>This example removes an FCoE virtual port with the specified World Wide Port Name from all Intel adapters.</para>
    /// </example>
    /// 
    /// <example>
    ///   <code>PS C:\> Remove-IntelNetFcoeVirtualPort -Name "Intel(R) Ethernet 10G 2P X540-t Adapter" -WorldWidePortName 10:10:10:10:10:10:10:11</code>
    ///   <para>This example removes an FCoE virtual port with the specified World Wide Port Name from all Intel adapter with the name "Intel(R) Ethernet 10G 2P X540-t Adapter".</para>
    /// </example>
    /// 
    /// <example>
    ///   <code>PS C:\> $ada = Get-IntelNetAdapter -DeviceID PCI\VEN_8086&amp;DEV_1521&amp;SUBSYS_00068086&amp;REV_01\04026D414D3BAA
    ///           PS C:\> Remove-IntelNetFcoeVirtualPort -Adapter $ada -WorldWidePortName 10:10:10:10:10:10:10:11</code>
    ///   <para>This example removes an FCoE virtual port with the specified World Wide Port Name from the given Intel adapter.</para>
    /// </example>
    [Cmdlet(VerbsCommon.Remove, "IntelNetFcoeVirtualPort", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class RemoveIntelNetFcoeVirtualPort : PSCmdlet
    {
        #region Internal Members

        // ##################################################
        // # List of objects of the type you wish to operate on.
        // ##################################################
        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// This list is shared across adapters and cleared per adapter. It holds the WWPNs to
        /// delete on the adapter currently being processed.
        /// </summary>
        private List<string> PortWWPNList = new List<string>();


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

        private string[] szInput_WWPN = null;
        private CimInstance[] Input_Port = null;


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

        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false)]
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

        protected override void BeginProcessing()
        {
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
                    // An error is reported only for adapters chosen by Name or Adapter. Other
                    // adapters without FCoE are skipped silently.
                    if (szInput_Name != null || Input_Adapter != null)
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                    continue;
                }

                // ##################################################
                // # Main processing
                // ##################################################
                CimInstance HBA = CommonCode.First<CimInstance>(IntelNetQueryObject.AssociationQuery(Adapter, "IANet_FCoEHBA"));
                // The list is cleared for each adapter so that WWPNs gathered for the previous
                // adapter are not deleted again on this one.
                PortWWPNList.Clear();

                // ##################################################
                // # Filter by specified Port
                // ##################################################
                if (Input_Port != null)
                {
                    // Each port is validated and kept only if it belongs to this adapter. Its own
                    // WWPN is then queued for deletion.
                    foreach(CimInstance Port in Input_Port)
                    {
                        if (!CommonCode.ValidateClass(Port, "IANet_FCoEPort"))
                        {
                            WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Port")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Port));
                            continue;
                        }

                        // ##################################################
                        // # The port doesn't belong to this Adapter.
                        // ##################################################
                        if (!Port.CimInstanceProperties["DeviceID"].Value.ToString().Equals(Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            // Port holds one array for all adapters, so ports of other adapters
                            // are skipped here without an error.
                            continue;
                        }

                        PortWWPNList.Add(Port.CimInstanceProperties["WorldWidePortName"].Value.ToString());
                    }
                }
                else
                {
                    // Without Port, every WWPN given is tried on every selected adapter. Deletions
                    // on adapters that lack that port come back as stop messages or failures.
                    PortWWPNList.AddRange(szInput_WWPN);
                }

                foreach (string s in PortWWPNList)
                {
                    // Each deletion has its own try, so one failing WWPN does not stop the rest on
                    // this adapter or on later adapters.
                    try
                    {
                        CimMethodParametersCollection Parameters = new CimMethodParametersCollection();
                        Parameters.Add(CimMethodParameter.Create("WorldWidePortName", s, CimFlags.In));

                        // The deletion is invoked on the HBA associated with the adapter, not on
                        // the adapter itself.
                        CimMethodResult MethodResult = IntelNetQueryObject.InvokeMethod(HBA, "DeleteVirtualPort", Parameters, -1);
                        
                        // A non-null stop message means the provider rejected the request. Its
                        // MessageText is reported as the error.
                        CimInstance Message = CommonCode.GetStopMessage(MethodResult);
                        if (Message != null)
                        {
                            WriteError(new ErrorRecord(new Exception(Message.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                        }
                    }
                    catch
                    {
                        // Any exception is reduced to this fixed message, so the original
                        // exception's details are not shown to the caller.
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveVirtualPort), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                    }
                    finally
                    {
                        // ##################################################
                        // # Cleanup
                        // ##################################################
                        IntelNetQueryObject.CleanUp();
                    }
                } 
            }
        }

        #endregion


        #region Internal Functions

        /// <summary>
        /// Name, Adapter and Port may not be combined. Port and WorldWidePortName may not be
        /// combined either, since Port supplies its own WWPNs.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            if (!
                CommonCode.MutuallyExclusive(true, new object[] {
                        szInput_Name,
                        Input_Adapter,
                        Input_Port
                    }))
                    throw new Exception(OutputMessages.InvalidParameterSet);

            if (!
                CommonCode.MutuallyExclusive(true, new Object[] {
                        Input_Port,
                        szInput_WWPN
                    }))
                throw new Exception(OutputMessages.InvalidParameterSet);
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            // Adapters are resolved from Name or Adapter only. Port is used later only as a filter
            // within each adapter.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_Name, Input_Adapter);
        }

        #endregion
    }
}
