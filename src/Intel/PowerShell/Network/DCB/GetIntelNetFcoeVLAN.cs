using System;
using System.Management;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Win32;
using Microsoft.Management.Infrastructure;


namespace Intel.PowerShell.Network.DCB {
	/// <summary>
	/// Lists the FCoE VLANs of the selected adapters, optionally restricted to the given VLAN IDs.
	/// </summary>
	[Cmdlet(VerbsCommon.Get, "IntelNetFcoeVLAN", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false)]
	public class GetIntelNetFcoeVLAN: PSCmdlet {

	/// <summary>
	/// Adapter: Mandatory    = false
	///          Value Type   = [Microsoft.Management.Infrastructure.CimInstance[]]
	///          ValuesToPass = IntelNetCMD.IntelNetCMD.Commands.GetIntelNetFcoeAdapter[]
	/// </summary>
[Parameter(Mandatory = false, ValueFromPipeline = true)]
[ValidateNotNullOrEmpty()]
	public CimInstance[] Adapter {
		get { return Input_Adapter; } 
		set { Input_Adapter = value; } 
	}

	/// <summary>
	/// Name: Mandatory    = false
	///       Value Type   = [System.String[]]
	///       ValuesToPass = IntelNetCMD.IntelNetCMD.Commands.GetIntelNetFcoeAdapter.PossibleValues.Name
	/// </summary>
[Parameter(Mandatory = false)]
[ValidateNotNullOrEmpty()]
	public string[] Name {
		get { return szInput_Name; }
		set { szInput_Name = value; }
	}

	/// <summary>
	/// VLANID: Mandatory    = false
	///         Value Type   = [System.String[]]
	/// </summary>
[Parameter(Mandatory = false)]
[ValidateNotNullOrEmpty()]
	public string[] VLANID {
		get { return szInput_ID; }
		set { szInput_ID = value; }
	}

#region Variables

	/// <summary>
	/// Private/protected variable declarations. These do not part of the Cmdlet's API and serve
	/// imternal purposes. 
	/// </summary>
	private List <CimInstance> AdapterList = new List<CimInstance>();
	private IntelNetWMIQuery IntelNetQueryObject = null;

	/// <summary>
	/// Input objects can be identified via piping, or by direct, named parameter call. Create a variable for
	/// each parameter, so we have a reference existing outside of the functions they can be passed to. 
	/// </summary>
	private CimInstance[] Input_Adapter;
	private string[] szInput_Name = null;
	private string[] szInput_ID = null;

#endregion

	protected override void BeginProcessing()
	{
		CommonCode.AdminCheck();
		CommonCode.FCoEInstallCheck();
		IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
	}

	protected override void ProcessRecord() 
	{
		SetCommonVariablesAndCheckForConflicts();

		foreach (CimInstance moCurAdapter in AdapterList)
		{
			if (!CommonCode.IsCapabilityPresent(moCurAdapter, (Int32)CommonCode.IntelNetAdapterCapability.FCoE))
			{
				// The error is raised only for adapters the caller picked explicitly. During a
				// plain enumeration, adapters without FCoE are skipped silently.
				if (szInput_Name != null || Input_Adapter != null)
					WriteError(new ErrorRecord(
						new Exception(OutputMessages.FCoERequired),
						OutputMessages.GenericQuailifiedErrorID,
						ErrorCategory.InvalidOperation,
						moCurAdapter));
				continue;
			}

			IntelNetWMIQuery.WhereObject whereObject = new IntelNetWMIQuery.WhereObject();
			// WhereProp, WhereValue and WhereOp are parallel arrays; index i of each forms one
			// condition.
			whereObject.WhereProp = new string[]{"DeviceID"};
			whereObject.WhereValue = new string[]{moCurAdapter.CimInstanceProperties["DeviceID"].Value.ToString()};
			whereObject.WhereOp = new string[]{"="};

			// VLAN IDs are compared with "=" as strings, so only exact IDs match and no patterns
			// are accepted.
			if (szInput_ID != null)
			{
				whereObject.WhereValueArrayProp = "VLANID";
				whereObject.WhereValueArray = szInput_ID;
				whereObject.WhereValueArrayOp = "=";
			}

			// Results are written straight from the query and enumerated one object at a time.
			WriteObject(IntelNetQueryObject.WQLSelectQuery("IANet_FCoEVlan", IntelNetQueryObject.WQLWhereFormat(whereObject)), true);
		}

		IntelNetQueryObject.CleanUp();
	}

	/// <summary>
	/// Name and Adapter may not be combined; a violation ends the cmdlet with a thrown exception.
	/// </summary>
	protected void CheckForConflictingParameters()
	{
		if(!CommonCode.MutuallyExclusive(false,
			szInput_Name,
			Input_Adapter))
		{
			throw new Exception(OutputMessages.InvalidParameterSet);
		}
	}

	/// <summary>
	/// This validates both possible parameter sets to return, on some level, the same list of adapters,
	/// so all other Cmdlets that take the same parameters can refer object lists back to a consistent pool
	/// using this methodology. This function does not check the Capabilities of all adapters - that must be
	/// done at or after ProcessRecord()
	/// </summary>
	protected void SetCommonVariablesAndCheckForConflicts()
	{
		CheckForConflictingParameters();

		// This is rebuilt on every ProcessRecord call, so each piped adapter value replaces the
		// previous list.
		AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Adapter);
	}
}
}
