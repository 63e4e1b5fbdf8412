using System;
using System.Management;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Win32;
using Microsoft.Management.Infrastructure;


namespace Intel.PowerShell.Network.DCB {
	/// <summary>
	/// Emits IANet_FCoEPort instances for each FCoE-capable adapter that was selected. They can be
	/// narrowed by WorldWidePortName (like match) and by Fabric objects.
	/// </summary>
	[Cmdlet(VerbsCommon.Get, "IntelNetFcoePort", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false)]
	public class GetIntelNetFcoePort: PSCmdlet {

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
[ValidateNotNullOrEmpty()]
[Parameter(Mandatory = false)]
	public string[] Name {
		get { return szInput_Name; }
		set { szInput_Name = value; }
	}

	/// <summary>
	/// WorldWidePortName: Mandatory    = false
	///                    Value Type   = [System.String[]]
	/// </summary>
[ValidateNotNullOrEmpty()]
[Parameter(Mandatory = false)]
	public string[] WorldWidePortName {
		get { return szInput_WWPN; }
		set { szInput_WWPN = value; }
	}

	/// <summary>
	/// Fabric: Mandatory    = false
	///         Value Type   = [Microsoft.Management.Infrastructure.CimInstance[]]
	///         ValuesToPass = IntelNetCMD.IntelNetCMD.Commands.GetIntelNetFcoeFabric[]
	/// </summary>
[Parameter(Mandatory = false)]
[ValidateNotNullOrEmpty()]
	public CimInstance[] Fabric {
		get { return Input_Fabric; } 
		set { Input_Fabric = value; } 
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
	private string[] szInput_WWPN = null;
	private CimInstance[] Input_Fabric = null;

#endregion

	protected override void BeginProcessing()
	{
		// Runs once per invocation: elevation first, then the FCoE install check.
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
				// Adapters without FCoE raise an error only when chosen by Name or Adapter.
				// Otherwise they are skipped silently.
				if (szInput_Name != null || Input_Adapter != null)
					WriteError(new ErrorRecord(
						new Exception(OutputMessages.FCoERequired),
						OutputMessages.GenericQuailifiedErrorID,
						ErrorCategory.InvalidOperation,
						moCurAdapter));
				continue;
			}

			List <CimInstance> fcoePortObjs = new List<CimInstance>();

			IntelNetWMIQuery.WhereObject whereObject = new IntelNetWMIQuery.WhereObject();
			whereObject.WhereProp = new string[]{"DeviceID"};
			whereObject.WhereValue = new string[]{moCurAdapter.CimInstanceProperties["DeviceID"].Value.ToString()};
			whereObject.WhereOp = new string[]{"="};

			// WWPN values use the WQL like operator and are added to the DeviceID filter of the
			// same query.
			if (szInput_WWPN != null)
			{
				whereObject.WhereValueArrayProp = "WorldWidePortName";
				whereObject.WhereValueArray = szInput_WWPN;
				whereObject.WhereValueArrayOp = "like";
			}

			// The ports are kept in a list so that the Fabric filter below can replace the set.
			fcoePortObjs.AddRange(IntelNetQueryObject.WQLSelectQuery("IANet_FCoEPort", IntelNetQueryObject.WQLWhereFormat(whereObject)));


			// With Fabric given, the output becomes the union of ports whose FabricName matches a
			// supplied fabric on this adapter. If no fabric matches, nothing is output for this
			// adapter.
			if (Input_Fabric != null)
			{
				List <CimInstance> CurObjs = new List<CimInstance>();
				
				foreach(var moCurFabric in Input_Fabric)
				{
					// Objects that are not IANet_FCoEFabric are reported and skipped, once per
					// adapter processed. The error carries the whole Fabric array.
					if(!CommonCode.ValidateClass(moCurFabric, "IANet_FCoEFabric"))
					{
						WriteError(new ErrorRecord(
							new Exception(string.Format(OutputMessages.InvalidObject, "Fabric")), 
							OutputMessages.GenericQuailifiedErrorID, 
							ErrorCategory.InvalidOperation, 
							Input_Fabric));
						continue;
					}

					// A fabric that belongs to another adapter (DeviceID compared ignoring case)
					// is skipped without an error.
					if(!moCurFabric.CimInstanceProperties["DeviceID"].Value.ToString().Equals(moCurAdapter.CimInstanceProperties["DeviceID"].Value.ToString(), StringComparison.OrdinalIgnoreCase))
						continue;

					// The match is done on the FabricName property value as text, through
					// CommonCode.GetObjectsByPropertyNameAndValue.
					CimInstance[] objs = CommonCode.GetObjectsByPropertyNameAndValue(fcoePortObjs.ToArray(), "FabricName", moCurFabric.CimInstanceProperties["FabricName"].Value.ToString());

					List <CimInstance> result = new List<CimInstance>();

					foreach(var obj in objs)
					{
						// Skips ports already collected for an earlier fabric, as judged by
						// List.Contains, so that overlapping fabrics do not repeat ports.
						if (!CurObjs.Contains(obj))
							result.Add(obj);
					}

					if (result.Count != 0)
						CurObjs.AddRange(result);
				}

				fcoePortObjs = CurObjs;
			}
			
			WriteObject(fcoePortObjs, true);
		}

		IntelNetQueryObject.CleanUp();
	}

	/// <summary>
	/// Fabric is grouped with Name and Adapter, so it is rejected together with either one when
	/// MutuallyExclusive reports a conflict.
	/// </summary>
	protected void CheckForConflictingParameters()
	{
		if(!CommonCode.MutuallyExclusive(false,
			szInput_Name,
			Input_Adapter,
			Input_Fabric))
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

		AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Adapter);
	}
}
}
