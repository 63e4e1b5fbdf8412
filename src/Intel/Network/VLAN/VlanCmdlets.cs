/*
 * Defines two PowerShell cmdlets that list and create VLANs on parent network adapters through a
 * shared WMI query object. Each cmdlet first requires admin rights and an installed ANS component,
 * then creates the query object in BeginProcessing. For each record, parent adapters are resolved
 * from names or objects, third-party adapters are set aside for a closing message, and unmatched
 * or recovery-mode parents are reported as errors. The Get cmdlet writes matching VLANs on every
 * record, while the Add cmdlet validates and creates the requested VLAN IDs on each parent and
 * holds the new VLANs until EndProcessing.
 */
namespace Intel.Network.VLAN
{
    using System;
    using System.Collections.Generic;
    using System.Management.Automation;
    using Microsoft.Management.Infrastructure;

    [Cmdlet(VerbsCommon.Get, "IntelNetVLAN",
		SupportsShouldProcess = false,
		ConfirmImpact = ConfirmImpact.None,
		DefaultParameterSetName = "NameAndPass")]
    public class GetIntelNetVlan : PSCmdlet
    {
        /// <summary>
        /// Replaced on each record by the result of GetVlans and written straight away.
        /// </summary>
        private List<CimInstance> VlanList = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>();
        /// <summary>
        /// Passed to RemoveAndGetThirdPartyAdapters when parents are resolved, then handed to
        /// DisplayThirdPartyMessage at the end of the record.
        /// </summary>
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>();

        private IntelNetWMIQuery IntelNetQueryObject = null;



        private string[] szInput_ParentName = null;
        private CimInstance[] Input_Parent = null;
        /// <summary>
        /// Null when VLANID is not given; passed unchanged to GetVlans.
        /// </summary>
        private String[] szInput_VLANIDs = null;



        /// <summary>
        /// Specifies the adapter name of the parent where the VLAN is created
        /// </summary>      
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] ParentName
        {
            get { return this.szInput_ParentName; }
            set { this.szInput_ParentName = value; }
        }

        /// <summary>
        /// Specify the Adapter object of the parent where the VLAN is created
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Parent
        {
            get { return this.Input_Parent; }
            set { this.Input_Parent = value; }
        }

        /// <summary>
        /// Identifies what vlanID to report about
        /// If unset, default is all
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] VLANID
        {
            get { return this.szInput_VLANIDs; }
            set { this.szInput_VLANIDs = value; }
        }


        /// <summary>
        /// The admin check and the ANS install check both run before the query object is created;
        /// if either fails, the cmdlet stops before processing any record.
        /// </summary>
        protected override void BeginProcessing()
        {
            if (!CommonCode.AdminCheck())
            {
                throw new System.Exception(OutputMessages.InvalidPrivileges);
            }

            if (!CommonCode.ANSInstallCheck())
            {
                throw new Exception(OutputMessages.ANSRequired);
            }

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        /// <summary>
        /// Checks the parameters, resolves and filters parents, reports invalid and recovery-mode
        /// parents, writes VLANs, and finally shows the third-party message.
        /// </summary>
        protected override void ProcessRecord()
        {

            CheckForConflictingParameters();


            List<Object> InvalidParentList = new List<Object>();
            List<Object> RecoveryModeParentList = new List<Object>();

            // The first argument is true here and false in the Add cmdlet's lookup.
            ParentList = IntelNetQueryObject.GetParentObject(true, InvalidParentList, szInput_ParentName, Input_Parent);
            ParentList = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(ParentList, ThirdPartyAdapterList);

            foreach (Object o in InvalidParentList)
            {
                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Parent")), OutputMessages.GenericQuailifiedErrorID,
                                                 ErrorCategory.InvalidOperation, o));
            }

            // RecoveryModeParentList starts empty; each parent it holds afterwards gets a
            // recovery-mode error below.
            CommonCode.CheckForRecoveryMode(IntelNetQueryObject, RecoveryModeParentList, ParentList);

            foreach (Object o in RecoveryModeParentList)
            {
                WriteError(new ErrorRecord(new Exception(OutputMessages.DeviceInRecoveryMode), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, o));
            }

            // Queries when no parent was specified, or when at least one specified parent is left;
            // if ParentName names only unknown adapters, ParentList is empty and no VLANs are
            // written.
            if ((!(szInput_ParentName != null || Input_Parent != null)) || ParentList.Count != 0)
            {
                VlanList = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);

                WriteObject(VlanList, true);
            }

            // The third argument is true here and false in the Add cmdlet.
            PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, true);
        }



        protected void CheckForConflictingParameters()
        {
            if (!CommonCode.MutuallyExclusive(false, szInput_ParentName, Input_Parent))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }
    }




    /// <summary>
    /// Parent and ParentName form separate parameter sets, so only one way of choosing parents can
    /// be bound, and VLANID is mandatory in both.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "IntelNetVLAN",
		SupportsShouldProcess = false,
		ConfirmImpact = ConfirmImpact.None,
		DefaultParameterSetName = "ParentName")]
    public class AddIntelNetVlan : PSCmdlet
    {
        private List<CimInstance> ParentList = new List<CimInstance>();
        private List<CimInstance> NewVlanList = new List<CimInstance>();
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>();

        private IntelNetWMIQuery IntelNetQueryObject = null;


        private string[] szInput_ParentName = null;
        private CimInstance[] Input_Parent = null;
        private string[] szInput_VLANIDs = null;




        /// <summary>
        /// Specifies the adapter name of the parent where the VLAN is created
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "ParentName")]
        [ValidateNotNullOrEmpty]
        public string[] ParentName
        {
            get { return this.szInput_ParentName; }
            set { this.szInput_ParentName = value; }
        }

        /// <summary>
        /// Specify the Adapter object of the parent where the VLAN is created
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ParameterSetName = "Parent")]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Parent
        {
            get { return this.Input_Parent; }
            set { this.Input_Parent = value; }
        }

        /// <summary>
        /// Creates a VLAN with the VLAN ID in the specified parent(s)
        /// Parameter is mandatory in all sets
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "Parent")]
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "ParentName")]
        [ValidateNotNullOrEmpty]
        public string[] VLANID
        {
            get { return this.szInput_VLANIDs; }
            set { this.szInput_VLANIDs = value; }
        }


        protected override void BeginProcessing()
        {
            if (!CommonCode.AdminCheck())
            {
                throw new System.Exception(OutputMessages.InvalidPrivileges);
            }

            if (!CommonCode.ANSInstallCheck())
            {
                throw new Exception(OutputMessages.ANSRequired);
            }

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        /// <summary>
        /// Joins the VLAN IDs into one string, then tries to validate and create them on each
        /// parent in turn; a failure on one parent is reported and the loop moves on to the next.
        /// </summary>
        protected override void ProcessRecord()
        {
            SetCommonVariables();


            // VLANID is mandatory and not empty, so element 0 exists; for input 10,20,30 the loop
            // builds "10,20,30".
            String StringVlanIDs = szInput_VLANIDs[0];

            for (int i = 1; i < szInput_VLANIDs.Length; i++)
            {
                StringVlanIDs += ",";
                StringVlanIDs += szInput_VLANIDs[i];
            }


            foreach (CimInstance parent in ParentList)
            {
                // Declared outside the try so that the catch block can tell a validation stop
                // message apart from any other failure.
                CimInstance StopMessage = null;

                try
                {
                    CimInstance NewVLANObject = IntelNetQueryObject.GetCreateVLANObject(parent);
                    // A null creation object leads to the catch block with no stop message, so the
                    // generic FailedToAddVlan error is written.
                    if (NewVLANObject == null)
                    {
                        throw new System.Exception("");
                    }

                    // Validation runs before creation; a stop message in its result prevents
                    // CreateVLANs from being called for this parent.
                    CimMethodResult retObj = IntelNetQueryObject.ValidateCreateVLAN(NewVLANObject, parent, StringVlanIDs, "AutoGenerateVlanNames");

                    StopMessage = CommonCode.GetStopMessage(retObj);

                    if (StopMessage != null)
                    {
                        throw new System.Exception("");
                    }

                    // The new VLANs are collected here rather than written now; EndProcessing
                    // outputs them.
                    NewVlanList.AddRange(IntelNetQueryObject.CreateVLANs(NewVLANObject, StringVlanIDs, null));

                }
                catch
                {
                    // A stop message's MessageText becomes the error text; any other failure uses
                    // the generic add-VLAN error, and both name the parent as the target object.
                    if (StopMessage != null)
                    {
                        WriteError(new ErrorRecord(new Exception(StopMessage.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID,
                                                ErrorCategory.InvalidOperation, parent));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToAddVlan), OutputMessages.GenericQuailifiedErrorID,
                                                ErrorCategory.InvalidOperation, parent));
                    }
                }
                finally
                {
                    // Runs after every parent, whether it succeeded, was stopped by validation, or
                    // threw.
                    IntelNetQueryObject.CleanUp();
                }
            }

            PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, false);
        }
        /// <summary>
        /// Runs once after all pipeline records, so VLANs created across every input appear
        /// together at the end.
        /// </summary>
        protected override void EndProcessing()
        {
            if (NewVlanList != null)
            {
                foreach (CimInstance vlan in NewVlanList)
                {
                    WriteObject(vlan, true);
                }
            }
        }
        /// <summary>
        /// Resolves this record's parents, moves third-party adapters aside, and writes one error
        /// for each unmatched or recovery-mode parent; no explicit conflict check runs because
        /// parameter sets already keep Parent and ParentName apart.
        /// </summary>
        protected void SetCommonVariables()
        {

            ParentList.Clear();


            List<Object> InvalidParentList = new List<Object>();
            List<Object> RecoveryModeParentList = new List<Object>();

            ParentList = IntelNetQueryObject.GetParentObject(false, InvalidParentList, szInput_ParentName, Input_Parent);
            ParentList = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(ParentList, ThirdPartyAdapterList);

            foreach (Object o in InvalidParentList)
            {
                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Parent")), OutputMessages.GenericQuailifiedErrorID,
                                                 ErrorCategory.InvalidOperation, o));
            }

            CommonCode.CheckForRecoveryMode(IntelNetQueryObject, RecoveryModeParentList, ParentList);

            foreach (Object o in RecoveryModeParentList)
            {
                WriteError(new ErrorRecord(new Exception(OutputMessages.DeviceInRecoveryMode), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, o));
            }
        }
    }


}
