using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.DCB
{
    /// <summary>
    /// <para type="synopsis">Adds an FCoE virtual port to the specified Intel adapter.</para>
    /// 
    /// <para type="description">The Add-IntelNetFcoeVirtualPort cmdlet adds an FCoE virtual port to the specified Intel adapters.</para>
    /// 
    /// </summary>
    /// 
    /// <example>
    ///   <code>PS C:\> Add-IntelNetFcoeVirtualPort -Generate</code>
    ///   <para>This example adds an FCoE virtual port to every Intel adapter in the system with a randomly generated World Wide Port Name.</para>
    /// </example>
    /// 
    /// <example>
    ///   <code>PS C:\> Add-IntelNetFcoeVirtualPort -Name "Intel(R) Ethernet 10G 2P X540-t Adapter"</code>
    ///   <para>This example adds an FCoE virtual port to every Intel adapter named "Intel(R) Ethernet 10G 2P X540-t Adapter" in the system.</para>
    /// </example>
    /// 
    /// <example>
    ///   <code>PS C:\> $ada = Get-IntelNetAdapter -DeviceID PCI\VEN_8086&amp;DEV_1521&amp;SUBSYS_00068086&amp;REV_01\04026D414D3BAA
    ///           PS C:\> Add-IntelNetFcoeVirtualPort -Adapter $ada</code>
    ///   <para>This example adds an FCoE virtual port to the given Intel adapter with a randomly generated World Wide Port Name.</para>
    /// </example>
    [Cmdlet(VerbsCommon.Add, "IntelNetFcoeVirtualPort", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class AddIntelNetFcoeVirtualPort : PSCmdlet
    {
        #region Internal Members

        // ##################################################
        // # List of objects of the type you wish to operate on.
        // ##################################################
        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// The names passed to CreateVirtualPort. Each entry creates one port on every adapter.
        /// </summary>
        private List<string> WWPNList = new List<string>();
        /// <summary>
        /// Collects created ports across all pipeline records. They are written only in
        /// EndProcessing.
        /// </summary>
        private List<CimInstance> NewPortList = new List<CimInstance>();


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

        private SwitchParameter bInput_Generate = false;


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

        /// <summary>
        /// Either this or -Generate must be given, never both.
        /// </summary>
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
        public SwitchParameter Generate
        {
            get
            {
                return bInput_Generate;
            }
            set
            {
                bInput_Generate = value;
            }
        }

        #endregion


        #region Cmdlet Overrides

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck(); // ## Call BEFORE ConfigureInstallCheck. Most import if installcheck requires elevation.
            // A missing FCoE install flag throws out of BeginProcessing, so no record is
            // processed.
            CommonCode.FCoEInstallCheck();
            // ##################################################
            // # Create WMI Query Object.
            // ##################################################
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            // This runs for every pipeline record, so the adapters and names are re-resolved from
            // the current parameter values each time.
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance Adapter in AdapterList)
            {
                // ##################################################
                // # Capability Check
                // ##################################################
                if (!CommonCode.IsCapabilityPresent(Adapter, (Int32)CommonCode.IntelNetAdapterCapability.FCoE))
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                    continue;
                }

                // ##################################################
                // # Main processing
                // ##################################################
                CimInstance HBA = CommonCode.First<CimInstance>(IntelNetQueryObject.AssociationQuery(Adapter, "IANet_FCoEHBA"));
                foreach (string s in WWPNList)
                {
                    try
                    {
                        CimMethodParametersCollection Parameters = new CimMethodParametersCollection();
                        Parameters.Add(CimMethodParameter.Create("WorldWidePortName", s, CimFlags.In));

                        CimMethodResult MethodResult = IntelNetQueryObject.InvokeMethod(HBA, "CreateVirtualPort", Parameters, -1);
                        
                        // A Stop message means the provider refused. It is reported as a
                        // non-terminating error and no port is recorded, but the finally block
                        // still runs.
                        CimInstance Message = CommonCode.GetStopMessage(MethodResult);
                        if (Message != null)
                        {
                            WriteError(new ErrorRecord(new Exception(Message.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                            continue;
                        }

                        NewPortList.Add(IntelNetQueryObject.GetUpdatedObject((CimInstance)MethodResult.OutParameters["PortPath"].Value));
                    }
                    catch
                    {
                        // Any exception, including a null HBA, gets the same generic error. The
                        // loop then moves on to the next name.
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToAddVirtualPort), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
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

        protected override void EndProcessing()
        {
            foreach(CimInstance NewPort in NewPortList)
            {
                WriteObject(NewPort, true);
            }
        }

        #endregion


        #region Internal Functions

        /// <summary>
        /// Requires exactly one of Name or Adapter, and exactly one of WorldWidePortName or
        /// Generate. A violation throws a terminating exception.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            if (!
                CommonCode.MutuallyExclusive(true, new object[] {
                        szInput_Name,
                        Input_Adapter
                    }))
                    throw new Exception(OutputMessages.InvalidParameterSet);

            // A SwitchParameter is never null, so an unset switch is mapped to null. Otherwise
            // MutuallyExclusive would always count it as set.
            Object Generate;
            if (!bInput_Generate)
                Generate = null;
            else
                Generate = true;

            if (!
                CommonCode.MutuallyExclusive(true, new Object[] {
                        szInput_WWPN,
                        Generate
                    }))
                throw new Exception(OutputMessages.InvalidParameterSet);
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_Name, Input_Adapter);
            // Without the clear, names would pile up across pipeline records and ports would be
            // created again for earlier names.
            WWPNList.Clear();
            // With no names given, the conflict check guarantees -Generate is set. The single
            // OutputMessages.Generate entry then makes exactly one port per adapter.
            if (szInput_WWPN != null)
                WWPNList.AddRange(szInput_WWPN);
            else
                WWPNList.Add(OutputMessages.Generate);
        }

        #endregion
    }
}
