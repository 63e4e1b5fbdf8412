/*
 * Sets or resets FCoE adapter settings through WMI in the root\intelncs2 namespace.
 * BeginProcessing runs the admin and FCoE-install checks and creates the query object that every
 * later stage uses. Each ProcessRecord first checks the parameter combinations and derives the new
 * value and the setting label. It then gathers settings, either by looking them up on the adapters
 * named with -Name or from the Setting objects passed in. Each setting is sent to
 * ValidateAndSetSetting, or to SetDefault under -Reset. Settings that succeed pile up across
 * records, and EndProcessing re-reads them and writes them to the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using Microsoft.Win32;


namespace Intel.PowerShell.Network.DCB {
[Cmdlet(VerbsCommon.Set, "IntelNetFcoeSetting", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false)]
public class SetIntelNetFcoeSetting: PSCmdlet {

	/// <summary>
	/// Setting: Mandatory    = false
	///          Value Type   = [Microsoft.Management.Infrastructure.CimInstance[]]
	///          ValuesToPass = IntelNetCMD.IntelNetCMD.Commands.GetIntelNetFcoeSetting[]
	/// </summary>
[Parameter(Mandatory = false, ValueFromPipeline = true)]
[ValidateNotNullOrEmpty()]
	public CimInstance[] Setting {
		get { return Input_Setting; } 
		set { Input_Setting = value; } 
	}

	/// <summary>
	/// DisplayName: Mandatory    = false
	///              Value Type   = [System.String]
	/// </summary>
[Parameter(Mandatory = false)]
[ValidateNotNullOrEmpty()]
	public string DisplayName {
		get { return szInput_DisplayName; }
		set { szInput_DisplayName = value; }
	}

	/// <summary>
	/// RegistryKeyword: Mandatory    = false
	///                  Value Type   = [System.String]
	/// </summary>
[ValidateNotNullOrEmpty()]
[Parameter(Mandatory = false)]
	public string RegistryKeyword {
		get { return szInput_RegistryKeyword; }
		set { szInput_RegistryKeyword = value; }
	}

	/// <summary>
	/// DisplayValue: Mandatory    = false
	///               Value Type   = [System.Object]
	///               ValuesToPass = IntelNetCMD.IntelNetCMD.Commands.GetIntelNetFcoeSetting.PossibleValues.DisplayValue
	/// </summary>
[Parameter(Mandatory = false)]
[ValidateNotNullOrEmpty()]
	public object DisplayValue {
		get { return oInput_DisplayValue; }
		set { oInput_DisplayValue = value; }
	}

	/// <summary>
	/// RegistryValue: Mandatory    = false
	///                Value Type   = [System.Object]
	///                ValuesToPass = IntelNetCMD.IntelNetCMD.Commands.GetIntelNetFcoeSetting.PossibleValues.RegistryValue
	/// </summary>
[ValidateNotNullOrEmpty()]
[Parameter(Mandatory = false)]
	public object RegistryValue {
		get { return oInput_RegistryValue; }
		set { oInput_RegistryValue = value; }
	}

	/// <summary>
	/// Name: Mandatory    = false
	///       Value Type   = [System.String[]]
	///       ValuesToPass = IntelNetCMD.IntelNetCMD.Commands.GetIntelNetFcoeSetting.PossibleValues.Name
	/// </summary>
[Parameter(Mandatory = false)]
[ValidateNotNullOrEmpty()]
	public string[] Name {
		get { return szInput_Name; }
		set { szInput_Name = value; }
	}

	/// <summary>
	/// Reset: Mandatory    = false
	///        Value Type   = [System.Management.Automation.SwitchParameter]
	/// </summary>
[Parameter(Mandatory = false)]
	public SwitchParameter Reset {
		get { return bInput_Reset; } 
		set { bInput_Reset = value; } 
	}

#region Variables

	/// <summary>
	/// Holds RegistryValue when it was given, otherwise DisplayValue, and is recomputed at the
	/// start of every ProcessRecord.
	/// </summary>
	private object oNewSettingValue = null;
	/// <summary>
	/// Holds the RegistryKeyword or DisplayName text; it appears only in error messages and as
	/// their target object.
	/// </summary>
	private string szCurrentSetting = null;
	/// <summary>
	/// Filled only when -Name is given; otherwise it keeps its earlier contents.
	/// </summary>
	private List <CimInstance> moAdapterArray = new List<CimInstance>();
	/// <summary>
	/// Grows across all ProcessRecord calls, so output is held back until EndProcessing.
	/// </summary>
	private List <CimInstance> ModifiedSettingList = new List<CimInstance>();

	/// <summary>
	/// Input objects can be identified via piping, or by direct, named parameter call. Create a variable for
	/// each parameter, so we have a reference existing outside of the functions they can be passed to. 
	/// </summary>
	private CimInstance[] Input_Setting = null;
	private string szInput_DisplayName = null;
	private string szInput_RegistryKeyword = null;
	private object oInput_DisplayValue = null;
	private object oInput_RegistryValue = null;
	private string[] szInput_Name = null;
	private SwitchParameter bInput_Reset = false;

#endregion

	private IntelNetWMIQuery IntelNetQueryObject;

	protected override void BeginProcessing()
	{
		CommonCode.AdminCheck();
		CommonCode.FCoEInstallCheck();
		IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
	}

	protected override void ProcessRecord() 
	{
		SetCommonVariablesAndCheckForConflicts();
		List<CimInstance> settings = new List<CimInstance>();

		// With -Name, settings are looked up per adapter; otherwise the Setting objects passed in
		// are used as they are.
		if (szInput_Name != null)
		{

			// This block gets the objects to work on from -Name param, as opposed to by direct piping
			foreach (CimInstance moCurAdapter in moAdapterArray)
			{
				// An adapter named here without the FCoE capability raises an error and is skipped
				// rather than failing the whole call.
				if (!CommonCode.IsCapabilityPresent(moCurAdapter, (Int32)CommonCode.IntelNetAdapterCapability.FCoE))
				{
					WriteError(new ErrorRecord(
						new Exception(OutputMessages.FCoERequired),
						OutputMessages.GenericQuailifiedErrorID,
						ErrorCategory.InvalidOperation,
						moCurAdapter));
					continue;
				}

				string szWhere = null;
				// Both filters tie the setting to this adapter by matching ParentID to the
				// adapter's DeviceID. They exclude any setting whose ExposeLevel equals
				// HIDDEN_SETTING, so hidden settings cannot be changed by name.
				if (szInput_RegistryKeyword != null)
					szWhere = IntelNetQueryObject.WQLWhereFormat(
						new string [] {"ParentID", "RegistryKeyword", "ExposeLevel"},
						new string [] {moCurAdapter.CimInstanceProperties["DeviceID"].Value.ToString(),
										szInput_RegistryKeyword, Constants.HIDDEN_SETTING.ToString()},
						new string [] {"=", "=", "!="},
						new string [] {"AND", "AND"});
				else 
					szWhere = IntelNetQueryObject.WQLWhereFormat(
						new string [] {"ParentID", "DisplayName", "ExposeLevel"},
						new string [] {moCurAdapter.CimInstanceProperties["DeviceID"].Value.ToString(),
										szInput_DisplayName, Constants.HIDDEN_SETTING.ToString()},
						new string [] {"=", "=", "!="},
						new string [] {"AND", "AND"});

				// Only the first match is used; with no match, an error naming the setting and
				// adapter is written instead.
				CimInstance oSetting = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_FCoESetting", szWhere));
				if (oSetting != null)
					settings.Add(oSetting);
				else 
					WriteError(new ErrorRecord(
						new Exception(string.Format(OutputMessages.FailedToSetSetting, szCurrentSetting, moCurAdapter.CimInstanceProperties["Name"].Value.ToString())),
						OutputMessages.GenericQuailifiedErrorID,
						ErrorCategory.InvalidOperation,
						szCurrentSetting));
			}
		}
		else 
		{
			foreach (CimInstance moCurSetting in Input_Setting)
			{
				// Objects that fail the IANet_FCoESetting superclass check are reported and
				// skipped, and the rest of the array is still processed.
				if (!CommonCode.ValidateSuperClass(moCurSetting, "IANet_FCoESetting"))
				{
					WriteError(new ErrorRecord(
						new Exception(string.Format(OutputMessages.InvalidObject, "Setting")), 
						OutputMessages.GenericQuailifiedErrorID, 
						ErrorCategory.InvalidOperation, 
						Input_Setting));
					continue;
				}

				settings.Add(moCurSetting);
			}
		}

		// This block configures the setting
		foreach (CimInstance setting in settings)
		{
			CimInstance moStopMessage = null;
			try
			{
				if (!bInput_Reset)
				{
					string szProperty = null;
					// RegistryValue takes precedence, matching the choice made for
					// oNewSettingValue.
					if (oInput_RegistryValue != null)
						szProperty = "CurrentValue";
					else szProperty = "DisplayValue";

					setting.CimInstanceProperties[szProperty].Value = oNewSettingValue;

					// Both parameter types are read from the class's declared method signature, so
					// each CimMethodParameter carries the CIM type the method expects, even when
					// its value is null.
					CimType CurrentValueType = setting.CimClass.CimClassMethods["ValidateAndSetSetting"].Parameters["CurrentValue"].CimType;
					CimType DisplayValueType = setting.CimClass.CimClassMethods["ValidateAndSetSetting"].Parameters["DisplayValue"].CimType;

					CimMethodParametersCollection inParams = new CimMethodParametersCollection();
					inParams.Add(CimMethodParameter.Create("CurrentValue", oInput_RegistryValue, CurrentValueType, CimFlags.In));
					inParams.Add(CimMethodParameter.Create("DisplayValue", oInput_DisplayValue, DisplayValueType, CimFlags.In));
					inParams.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));

					CimMethodResult outMethodResults = IntelNetQueryObject.InvokeMethod(setting, "ValidateAndSetSetting", inParams);
					// A non-null stop message means the change was rejected; its MessageText
					// becomes the error, and the setting is left out of the output list.
					moStopMessage = CommonCode.GetStopMessage(outMethodResults);
				}
				else 
				{
					// The SetDefault result is not inspected, so moStopMessage stays null and a
					// reset counts as modified unless it throws.
					IntelNetQueryObject.InvokeMethod(setting, "SetDefault", null);
				}

				if (moStopMessage != null)
					WriteError(new ErrorRecord(
						new Exception(moStopMessage.CimInstanceProperties["MessageText"].Value.ToString()),
						OutputMessages.GenericQuailifiedErrorID,
						ErrorCategory.InvalidOperation,
						szCurrentSetting));
				else 
					ModifiedSettingList.Add(setting);
			}
			catch 
			{
				// Any exception, including a missing property, becomes a FailedToSetSetting error,
				// and the loop continues with the next setting.
				WriteError(new ErrorRecord(
					new Exception(string.Format(OutputMessages.FailedToSetSetting, szCurrentSetting, setting.CimInstanceProperties["Name"].Value.ToString())),
					OutputMessages.GenericQuailifiedErrorID,
					ErrorCategory.InvalidOperation,
					szCurrentSetting));
			}
			finally {IntelNetQueryObject.CleanUp();}
		}
	}

	protected override void EndProcessing()
	{
		foreach(CimInstance cimObject in ModifiedSettingList)
		{
			// Each modified setting is fetched again so the output shows its state after the
			// change, not the local copy that was edited.
			WriteObject(IntelNetQueryObject.GetUpdatedObject(cimObject), true);
		}
	}

	protected void CheckForConflictingParameters()
	{
		// Any failed exclusivity check throws, which stops this record before any lookup or change
		// is made.
		if(!CommonCode.MutuallyExclusive(true, 
			szInput_Name, 
			Input_Setting))
		{
			throw new Exception(OutputMessages.InvalidParameterSet);
		}

		if (szInput_Name != null)
		{
			// The DisplayName and RegistryKeyword choice is checked only with -Name, because
			// Setting objects passed in are used without a lookup.
			if(!CommonCode.MutuallyExclusive(true, 
				szInput_DisplayName, 
				szInput_RegistryKeyword))
			{
				throw new Exception(OutputMessages.InvalidParameterSet);
			}
		}
	
		// The switch is turned into an object that is null when off, so -Reset joins RegistryValue
		// and DisplayValue in one exclusivity check.
		object bReset = true;
		if (!bInput_Reset)
			bReset = null;

		if(!CommonCode.MutuallyExclusive(true, 
			oInput_RegistryValue, 
			oInput_DisplayValue, bReset))
		{
			throw new Exception(OutputMessages.InvalidParameterSet);
		}
	}

	protected void SetCommonVariablesAndCheckForConflicts()
	{

		CheckForConflictingParameters();

		if (oInput_RegistryValue != null)
			oNewSettingValue = oInput_RegistryValue;
		else oNewSettingValue = oInput_DisplayValue;

		// For example, with -RegistryKeyword given, error messages quote the keyword even if a
		// DisplayName is also set.
		if (szInput_RegistryKeyword != null)
			szCurrentSetting = szInput_RegistryKeyword;
		else
			szCurrentSetting = szInput_DisplayName;

		// The adapter list is needed only for the -Name lookup path.
		if (szInput_Name != null)
			moAdapterArray = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_Name);
	}
}
}
