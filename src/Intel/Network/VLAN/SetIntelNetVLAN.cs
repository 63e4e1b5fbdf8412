/*
 * Changes the name, the number or both for existing VLANs. The VLANs are found either under parent
 * objects given by name or instance, with an optional VLAN id, or are passed in as VLAN instances.
 * Each ProcessRecord call checks the parameter combinations and resolves the VLANs into VlanList.
 * For each VLAN it edits the instance, validates the change, saves it, and collects the re-read
 * object. Parents that RemoveAndGetThirdPartyAdapters sets aside go into ThirdPartyAdapterList,
 * and parents that are not found or are in recovery mode are reported as errors. EndProcessing
 * writes every modified VLAN and then shows the third-party message.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.VLAN
{
    [Cmdlet(VerbsCommon.Set, "IntelNetVLAN", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetVlan : PSCmdlet
    {
        private List<CimInstance> ParentList = new List<CimInstance>();
        private List<CimInstance> VlanList = new List<CimInstance>();
        /// <summary>
        /// Filled across all pipeline records and written only in EndProcessing, so output appears
        /// after every VLAN has been changed.
        /// </summary>
        private List<CimInstance> ModifiedVlanList = new List<CimInstance>();
        /// <summary>
        /// Never cleared, so it gathers third-party parents from every record for the single
        /// message shown in EndProcessing.
        /// </summary>
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;

        private string[] szInput_ParentName = null;
        private CimInstance[] moInput_Parent = null;
        /// <summary>
        /// Kept as a string. It is wrapped in a one-element array for GetVlans, and converted to
        /// uint only when filtering piped VLANs.
        /// </summary>
        private string szInput_VLANID = null;
        /// <summary>
        /// Typed as object so any value Convert.ToInt64 accepts can be given; for example, the
        /// string "20" and the integer 20 both become 20.
        /// </summary>
        private object Input_NewVLANID = null;
        private string szInput_NewVlanName = null;
        private CimInstance[] Input_Piped_Vlans;

        [Parameter(Mandatory = false,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Vlan
        {
            set { Input_Piped_Vlans = value; }
            get { return Input_Piped_Vlans; }
        }

        [Parameter(Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string[] ParentName
        {
            set { szInput_ParentName = value; }
            get { return szInput_ParentName; }
        }

        [Parameter(Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Parent
        {
            set { moInput_Parent = value; }
            get { return moInput_Parent; }
        }

        [Parameter(Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string VLANID
        {
            set { szInput_VLANID = value; }
            get { return szInput_VLANID; }
        }

        [Parameter(Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public object NewVLANID
        {
            set { Input_NewVLANID = value; }
            get { return Input_NewVLANID; }
        }

        [Parameter(Mandatory = false,
           ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string NewVLANName
        {
            set { szInput_NewVlanName = value; }
            get { return szInput_NewVlanName; }
        }


        protected override void BeginProcessing()
        {
            if (!CommonCode.AdminCheck())
            {
                throw new Exception(OutputMessages.InvalidPrivileges);
            }

            if (!CommonCode.ANSInstallCheck())
            {
                throw new Exception(OutputMessages.ANSRequired);
            }
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance Vlan in VlanList)
            {
                CimInstance StopOrError = null;
                try
                {
                    //modify VLAN object
                    Int64 newVlanID = -1; //initialize to an invalid value to know if we need to set it
                    // The edits are made on the instance before validation, so SetObject can write
                    // that same instance once ValidateModifyVLAN passes.
                    if (szInput_NewVlanName != null)
                    {
                        Vlan.CimInstanceProperties["VLANName"].Value = szInput_NewVlanName;
                    }

                    if (Input_NewVLANID != null)
                    {
                        // A value Convert.ToInt64 can't parse throws here while StopOrError is
                        // still null. That VLAN then gets FailedToModifyVlan, and the loop goes on
                        // to the next one.
                        newVlanID = Convert.ToInt64(Input_NewVLANID);
                        Vlan.CimInstanceProperties["VLANNumber"].Value = newVlanID;
                    }

                    // Receives -1 for the number and null for the name when those parameters were
                    // not given.
                    CimMethodResult VLANResult = IntelNetQueryObject.ValidateModifyVLAN(Vlan, newVlanID, szInput_NewVlanName);
                    StopOrError = CommonCode.GetStopMessage(VLANResult);
                    if (StopOrError != null)
                    { throw new Exception(""); }

                    // set the object and retrieve the updated object
                    IntelNetQueryObject.SetObject(Vlan);
                    // EndProcessing writes the result of GetUpdatedObject, not the edited local
                    // instance.
                    ModifiedVlanList.Add(IntelNetQueryObject.GetUpdatedObject(Vlan));

                }
                catch
                {
                    if (StopOrError != null)
                    {
                        WriteError(new System.Management.Automation.ErrorRecord(new Exception(StopOrError.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, Vlan));
                    }
                    else
                    {
                        WriteError(new System.Management.Automation.ErrorRecord(new Exception(OutputMessages.FailedToModifyVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, Vlan));
                    }
                }
                finally
                {
                    // Runs after each VLAN, whether it succeeded or failed.
                    IntelNetQueryObject.CleanUp();
                }

            }

        }

        protected override void EndProcessing()
        {
            foreach (CimInstance ModifiedVlan in ModifiedVlanList)
            {
                WriteObject(ModifiedVlan, true);
            }

            // Comes after the VLAN output and covers the parents set aside as third-party across
            // all records.
            PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, false);
        }

        /// <summary>
        /// All three checks throw InvalidParameterSet as a terminating error. The source of VLANs
        /// (ParentName, Parent or piped Vlan) must pass MutuallyExclusive, and VLANID is checked
        /// again when a parent is given. At least one of NewVLANID or NewVLANName must be supplied,
        /// since otherwise nothing would change.
        /// </summary>
        protected void CheckForConflictingParameters()
        {

            // make sure that all parameters are valid
            if (!CommonCode.MutuallyExclusive(true, szInput_ParentName, moInput_Parent, Input_Piped_Vlans))
            { throw new Exception(OutputMessages.InvalidParameterSet); }

            if ((szInput_ParentName != null) || (moInput_Parent != null))
            {
                if (!CommonCode.MutuallyExclusive(true, szInput_VLANID))
                {
                    throw new Exception(OutputMessages.InvalidParameterSet);
                }
            }

            if ((Input_NewVLANID == null) && (szInput_NewVlanName == null))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            // Clearing on each record keeps VLANs from earlier pipeline records from being
            // modified again.
            ParentList.Clear();
            VlanList.Clear();

            List<object> ParentNotFound = new List<object>();
            List<object> SkippedParentList = new List<object>();

            // figure out which parents that are being targetted, NicPorts or Adapters
            ParentList = IntelNetQueryObject.GetParentObject(false, ParentNotFound, szInput_ParentName, moInput_Parent);

            ParentList = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(ParentList, ThirdPartyAdapterList);
            foreach (object TheObject in ParentNotFound)
            {
                WriteError(new System.Management.Automation.ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Parent")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, TheObject));
            }

            CommonCode.CheckForRecoveryMode(IntelNetQueryObject, SkippedParentList, ParentList);

            foreach (object TheObject in SkippedParentList)
            {
                WriteError(new System.Management.Automation.ErrorRecord(new Exception(OutputMessages.DeviceInRecoveryMode), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, TheObject));
            }

            // VLANs are looked up under parents only when a parent was given and ParentList is not
            // empty after third-party parents are set aside. Otherwise piped VLANs are used, if
            // any were given.
            if (((szInput_ParentName != null) || (moInput_Parent != null)) && (ParentList.Count != 0))
            {
                string[] szSingleVlanId = null;
                if (szInput_VLANID != null)
                {
                    // GetVlans takes an array of ids, so the single VLANID is wrapped; when no
                    // VLANID was given, null is passed.
                    szSingleVlanId = new string[1];
                    szSingleVlanId[0] = szInput_VLANID;
                }

                VlanList = IntelNetQueryObject.GetVlans(ParentList, szSingleVlanId);
            }
            else if (Input_Piped_Vlans != null)
            {
                //validate each one then add to list
                foreach (CimInstance Vlan in Input_Piped_Vlans)
                {
                    // Piped objects that are not of the IANet_VLAN class are reported and skipped.
                    if (!CommonCode.ValidateClass(Vlan, "IANet_VLAN"))
                    {
                        WriteError(new System.Management.Automation.ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, Input_Piped_Vlans));
                    }
                    else
                    {
                        if (szInput_VLANID != null)
                        {
                            // A piped VLAN is kept only when its VLANNumber equals VLANID read as
                            // uint. For example, VLANID "10" keeps the VLAN numbered 10 and drops
                            // the rest; without VLANID, every valid piped VLAN is kept.
                            if ((uint)Vlan.CimInstanceProperties["VLANNumber"].Value == Convert.ToUInt32(szInput_VLANID))
                            {
                                VlanList.Add(Vlan);
                            }
                        }
                        else
                        {
                            VlanList.Add(Vlan);
                        }
                    }


                }
            }
        }
    }
}
