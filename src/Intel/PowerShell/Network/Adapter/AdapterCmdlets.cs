/*
 * Implements PowerShell cmdlets that change per-partition minimum bandwidth, run adapter
 * diagnostics, and read or toggle the iSCSI boot crash dump setting, plus three plain data holder
 * classes. The two adapter cmdlets check for admin rights and create a CIM query object on the
 * root\intelncs2 namespace in BeginProcessing. In ProcessRecord they resolve the target adapters
 * from Name or pipeline input, invoke provider methods, write the results to the pipeline and call
 * CleanUp on the query object in a finally block. The two crash dump cmdlets work on a registry
 * value under HKLM after confirming that the system is booted through iSCSI.
 */
using Microsoft.Management.Infrastructure;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;

namespace Intel.PowerShell.Network.Adapter
{
	#region Set-IntelNetAdapterMinimumBandwidthPercentage Implementation
	/// <summary>
	/// Reads the port's partitions, overwrites every partition's MinBWPercent from the
	/// Partition1..Partition8 parameters, then validates and applies the whole set in one call and
	/// writes the re-read partitions.
	/// </summary>
	[Cmdlet("Set", "IntelNetAdapterMinimumBandwidthPercentage", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
	internal class SetIntelNetAdapterMinimumBandwidthPercentage : PSCmdlet
	{
		#region Member Variables
		/// <summary>
		/// The single adapter this record works on, resolved from either Name or the piped Adapter
		/// at the start of each ProcessRecord call.
		/// </summary>
		CimInstance ciAdapter = null;
		/// <summary>
		/// Created once in BeginProcessing and reused for every pipeline record.
		/// </summary>
		IntelNetWMIQuery IntelNetQueryObject = null;
		#endregion

		#region Input Parameters
		private CimInstance Input_Piped_Adapter;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
		public CimInstance Adapter
		{
			get { return Input_Piped_Adapter; }
			set { Input_Piped_Adapter = value; }
		}

		private string szInput_Name = null;
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		[ValidateNotNullOrEmpty()]
		public string Name
		{
			get { return szInput_Name; }
			set { szInput_Name = value; }
		}

		/// <summary>
		/// -1 marks the parameter as not supplied, and ProcessRecord then writes 0 for that
		/// partition.
		/// </summary>
		private Int32 iInput_Partition1 = -1;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		public Int32 Partition1
		{
			get { return iInput_Partition1; }
			set { iInput_Partition1 = value; }
		}

		private Int32 iInput_Partition2 = -1;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		public Int32 Partition2
		{
			get { return iInput_Partition2; }
			set { iInput_Partition2 = value; }
		}

		private Int32 iInput_Partition3 = -1;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		public Int32 Partition3
		{
			get { return iInput_Partition3; }
			set { iInput_Partition3 = value; }
		}

		private Int32 iInput_Partition4 = -1;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		public Int32 Partition4
		{
			get { return iInput_Partition4; }
			set { iInput_Partition4 = value; }
		}

		private Int32 iInput_Partition5 = -1;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		public Int32 Partition5
		{
			get { return iInput_Partition5; }
			set { iInput_Partition5 = value; }
		}

		private Int32 iInput_Partition6 = -1;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		public Int32 Partition6
		{
			get { return iInput_Partition6; }
			set { iInput_Partition6 = value; }
		}

		private Int32 iInput_Partition7 = -1;
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		[ValidateNotNullOrEmpty()]
		public Int32 Partition7
		{
			get { return iInput_Partition7; }
			set { iInput_Partition7 = value; }
		}

		private Int32 iInput_Partition8 = -1;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		public Int32 Partition8
		{
			get { return iInput_Partition8; }
			set { iInput_Partition8 = value; }
		}
		#endregion

		protected override void BeginProcessing()
		{
			CommonCode.AdminCheck();

			IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
		}
		protected override void ProcessRecord()
		{
			// Runs outside the try, so a parameter conflict or a failed adapter lookup stops the
			// cmdlet instead of writing a per-adapter error.
			SetCommonVariablesAndCheckForConflicts();

			CimInstance ciStopMessage = null;
			try
			{
				// Both provider methods are invoked on the first IANet_NetService instance the
				// query returns.
				CimInstance ciService = CommonCode.First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_NetService", null, -1));
				CimMethodParametersCollection inparm = new CimMethodParametersCollection();
				inparm.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));

				CimMethodResult results = IntelNetQueryObject.InvokeMethod(ciService, "GetPartitionsForPort", inparm, -1);
				ciStopMessage = CommonCode.GetStopMessage(results);
				if (ciStopMessage != null)
				{
					// The empty exception only jumps to the catch, which reports the provider's
					// stop message text.
					throw new Exception();
				}

				CimInstance[] ciPartitions = (CimInstance[])results.OutParameters["Partitions"].Value;
				// Partitions are numbered from 1 in the order the provider returns them. For
				// example, with Partition1=30, Partition2=70 and four partitions, the values set
				// are 30, 70, 0, 0. Any partition beyond the eighth also gets 0.
				for (int i = 1; i <= ciPartitions.Length; i++)
				{
					CimInstance ciPartition = ciPartitions[i - 1];
					Int32 iNewBw = 0;
					switch (i)
					{
						case 1: if (iInput_Partition1 != -1) { iNewBw = iInput_Partition1; } break;
						case 2: if (iInput_Partition2 != -1) { iNewBw = iInput_Partition2; } break;
						case 3: if (iInput_Partition3 != -1) { iNewBw = iInput_Partition3; } break;
						case 4: if (iInput_Partition4 != -1) { iNewBw = iInput_Partition4; } break;
						case 5: if (iInput_Partition5 != -1) { iNewBw = iInput_Partition5; } break;
						case 6: if (iInput_Partition6 != -1) { iNewBw = iInput_Partition6; } break;
						case 7: if (iInput_Partition7 != -1) { iNewBw = iInput_Partition7; } break;
						case 8: if (iInput_Partition8 != -1) { iNewBw = iInput_Partition8; } break;
					}
					ciPartition.CimInstanceProperties["MinBWPercent"].Value = iNewBw;
				}
				inparm.Dispose();

				inparm = new CimMethodParametersCollection();
				// The full edited array is sent, so the provider validates the partitions'
				// percentages together rather than one by one.
				inparm.Add(CimMethodParameter.Create("partitions", ciPartitions, CimType.InstanceArray, CimFlags.In));
				inparm.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));

				results = IntelNetQueryObject.InvokeMethod(ciService, "ValidateAndSetBandwidthsForPort", inparm, -1);
				ciStopMessage = CommonCode.GetStopMessage(results);
				if (ciStopMessage != null)
				{
					throw new Exception();
				}

				// Non-fatal provider messages from the set call are passed to the cmdlet for
				// output.
				CommonCode.GetInformativeMessages(results, this);

				inparm.Dispose();
				inparm = new CimMethodParametersCollection();
				inparm.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));

				// The partitions are read again so the output shows what the provider actually
				// stored, and the true flag writes each partition as its own pipeline object.
				results = IntelNetQueryObject.InvokeMethod(ciService, "GetPartitionsForPort", inparm, -1);
				inparm.Dispose();
				WriteObject(results.OutParameters["Partitions"].Value, true);
			}
			catch
			{
				// A stop message from either provider call takes priority. Any other failure,
				// including a missing property, gets the generic failed-to-set message naming the
				// adapter.
				if (ciStopMessage != null)
				{
					String szStopMessage = AppendAnyExtraMessages(ciStopMessage);
					WriteError(new ErrorRecord(new Exception(szStopMessage), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, this.Adapter));
				}
				else
				{
					WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToSetBW, ciAdapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, this.Adapter));
				}
			}
			finally { IntelNetQueryObject.CleanUp(); }
		}

		#region /* Helper Functions */
		/// <summary>
		/// Starts from the stop message's MessageText and, for three bandwidth rule error codes,
		/// appends a hint to see the bandwidth help text.
		/// </summary>
		protected String AppendAnyExtraMessages(CimInstance ciStopMessage)
		{
			String szModifiedMessage = ciStopMessage.CimInstanceProperties["MessageText"].Value.ToString();
			switch ((UInt32)ciStopMessage.CimInstanceProperties["ErrorCode"].Value)
			{
				case Constants.SETTINGS_SPEED_DUPLEX_NPAR_MAX_RULES: case Constants.SETTINGS_NPAR_MAX_BW_ADJUSTED: case Constants.SETTINGS_SPEED_DUPLEX_NPAR_MIN_RULES: szModifiedMessage += " " + OutputMessages.SeeGetBwHelp; break;
			}
			return szModifiedMessage;
		}

		/// <summary>
		/// The shared MutuallyExclusive helper judges Name and the piped Adapter together, and a
		/// false result throws InvalidParameterSet.
		/// </summary>
		protected void CheckForConflictingParameters()
		{
			//If multiple override settings specified generate an error
			if (!CommonCode.MutuallyExclusive(true, szInput_Name, Input_Piped_Adapter)) { throw new Exception(OutputMessages.InvalidParameterSet); }
		}

		protected void SetCommonVariablesAndCheckForConflicts()
		{
			CheckForConflictingParameters();
			ciAdapter = IntelNetQueryObject.GetAdapterObject(this, false, szInput_Name, Input_Piped_Adapter);
		}
		#endregion
	}
	#endregion

	#region Test-IntelNetDiagnostics Implementation
	/// <summary>
	/// For each selected adapter, runs every associated diagnostic test in the requested category,
	/// then writes the matching diagnostic result records.
	/// </summary>
	[Cmdlet("Test", "IntelNetDiagnostics", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
	internal class TestIntelNetDiagnostics : PSCmdlet
	{
		/// <summary>
		/// Values are compared as strings with each test's TestCategoryId. Selecting All picks
		/// every test through the name check in ProcessRecord.
		/// </summary>
		private enum diagTests { Hardware = 1, Connection = 4, Cable = 2, All = 10 };

		#region Member Variables
		List<CimInstance> AdapterList = new List<CimInstance>();
		IntelNetWMIQuery IntelNetQueryObject = null;
		/// <summary>
		/// Numeric category of the chosen test, set from Test in SetCommonVariables.
		/// </summary>
		int iTest = 0;
		#endregion

		#region Input Parameters
		private CimInstance[] Input_Piped_Adapters;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
		public CimInstance[] Adapter
		{
			get { return Input_Piped_Adapters; }
			set { Input_Piped_Adapters = value; }
		}

		private String[] szInput_Name = null;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		public String[] Name
		{
			get { return szInput_Name; }
			set { szInput_Name = value; }
		}

		private String szInput_Test = null;
		[ValidateNotNullOrEmpty()]
		[Parameter(Mandatory = true, ValueFromPipeline = false)]
		[ValidateSet("Hardware", "Connection", "Cable", "All")]
		public String Test
		{
			get { return szInput_Test; }
			set { szInput_Test = value; }
		}
		#endregion

		protected override void BeginProcessing()
		{
			CommonCode.AdminCheck();

			IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
		}
		protected override void ProcessRecord()
		{
			// Both steps run outside the per-adapter try, so a failure here ends the cmdlet.
			CheckForConflictingParameters();

			SetCommonVariables();

			foreach (CimInstance ciAdapter in AdapterList)
			{
				// Candidate tests are the IANET_DIAGTEST instances associated with the adapter.
				CimInstance[] allTests = IntelNetQueryObject.AssociationQuery(ciAdapter, "IANET_DIAGTEST");
				List<CimInstance> AvailTest = new List<CimInstance>();
				foreach (CimInstance test in allTests)
				{
					// For example, Test "Cable" parses to 2, so only tests whose TestCategoryId
					// prints as "2" are kept.
					if (test.CimInstanceProperties["TestCategoryId"].Value.ToString().Equals(iTest.ToString())
						|| szInput_Test.Equals("All", StringComparison.OrdinalIgnoreCase))
					{
						AvailTest.Add(test);
					}
				}

				// The error is written but processing continues. The loop below then runs nothing
				// for this adapter.
				if (AvailTest.Count == 0)
				{
					WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.CannotRunTest, ciAdapter.CimInstanceProperties["Name"].Value)), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, ciAdapter));
				}

				// One failing test skips the rest of this adapter's tests and writes a single
				// error, and the next adapter is still processed.
				try
				{
					foreach (CimInstance ciTest in AvailTest)
					{
						CimMethodParametersCollection inparm = new CimMethodParametersCollection();
						// The adapter is passed by reference as the element under test.
						inparm.Add(CimMethodParameter.Create("SystemElement", ciAdapter, CimType.Reference, CimFlags.In));

						CimMethodResult results = IntelNetQueryObject.InvokeMethod(ciTest, "RunTest", inparm, -1);

						// Results are found by matching DiagnosticName to the test's Name, so
						// every stored result with that name is written, not only the one from
						// this run.
						String szWhere = IntelNetQueryObject.WQLWhereFormat(new String[] { "DiagnosticName" }, new String[] { ciTest.CimInstanceProperties["Name"].Value.ToString() }, new String[] { "=" });

						CimInstance[] Results = IntelNetQueryObject.WQLSelectQuery("IANET_DIAGRESULT", szWhere, -1);
						foreach (CimInstance result in Results)
						{
							//Remove carriage returns, not just new lines
							result.CimInstanceProperties["ExtendedResult"].Value = ((String)result.CimInstanceProperties["ExtendedResult"].Value).Replace("\\n", "");
						}
						WriteObject(Results, true);
					}
				}
				catch
				{
					WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToRunTest, ciAdapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, ciAdapter));
				}
				finally
				{
					IntelNetQueryObject.CleanUp();
				}
			}
		}

		#region /* Helper Functions */

		protected void CheckForConflictingParameters()
		{
			//If multiple override settings specified generate an error
			if (!CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters)) { throw new Exception(OutputMessages.InvalidParameterSet); }
		}

		protected void SetCommonVariables()
		{
			AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Piped_Adapters);
			// ValidateSet limits Test to the enum's names, and the ignore-case parse also accepts
			// other casing.
			iTest = Convert.ToInt32(Enum.Parse(typeof(diagTests), szInput_Test, true));
		}
		#endregion
	}
	#endregion

	#region Get-IntelNetIscsiBootCrashDump Implementation
	/// <summary>
	/// Reports enabled only when the iSCSI initiator key's DumpMiniPort value is exactly
	/// "iSCSDump.sys", compared with case-sensitive Equals.
	/// </summary>
	[Cmdlet("Get", "IntelNetIscsiBootCrashDump", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
	internal class GetIntelNetIscsiBootCrashDump : PSCmdlet
	{
		protected override void BeginProcessing()
		{
			CommonCode.AdminCheck();
		}
		protected override void ProcessRecord()
		{
			bool iSCSIDumpState = false;
			RegistryKey networkClassKey = null;
			RegistryKey iSCSIKeyParams = null;
			// On a system that is not booted through iSCSI, the cmdlet stops with an error before
			// touching the registry.
			if (!CommonCode.isTheiSCSIOS())
			{
				throw new Exception(OutputMessages.FailedGetISCSICrashDump);
			}
			try
			{
				// Opened read-only, and the helper is also asked for the initiator key without
				// write access.
				networkClassKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E97B-E325-11CE-BFC1-08002BE10318}", false);
				iSCSIKeyParams = CommonCode.GetIscsiInitiatorKey(networkClassKey, false);
				if (iSCSIKeyParams != null)
				{
					object iSCSIDumpKeyValue = iSCSIKeyParams.GetValue("DumpMiniPort");
					if (iSCSIDumpKeyValue != null && iSCSIDumpKeyValue.ToString().Equals("iSCSDump.sys"))
					{
						iSCSIDumpState = true;
					}
				}
				if (iSCSIDumpState)
					WriteObject(OutputMessages.SucessGetISCSICrashDump_Enable, true);
				else
					WriteObject(OutputMessages.SucessGetISCSICrashDump_Disable, true);
			}
			catch
			{
				// Any registry failure is reported as disabled rather than as an error.
				WriteObject(OutputMessages.SucessGetISCSICrashDump_Disable, true);
			}
			finally
			{
				if (networkClassKey != null)
				{
					networkClassKey.Dispose();
				}
				if (iSCSIKeyParams != null)
				{
					iSCSIKeyParams.Dispose();
				}
			}
		}
	}
	#endregion

	#region Set-IntelNetIscsiBootCrashDump Implementation
	/// <summary>
	/// Enables the crash dump by writing DumpMiniPort on the iSCSI initiator key, or disables it by
	/// deleting that value.
	/// </summary>
	[Cmdlet("Set", "IntelNetIscsiBootCrashDump", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
	internal class SetIntelNetIscsiBootCrashDump : PSCmdlet
	{
		#region Input Parameters
		private bool bInput_Enable = false;
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		public SwitchParameter Enable
		{
			get { return bInput_Enable; }
			set { bInput_Enable = value; }
		}

		private bool bInput_Disable = false;
		[Parameter(Mandatory = false, ValueFromPipeline = false)]
		public SwitchParameter Disable
		{
			get { return bInput_Disable; }
			set { bInput_Disable = value; }
		}

		#endregion

		protected override void BeginProcessing()
		{
			CommonCode.AdminCheck();
		}
		protected override void ProcessRecord()
		{
			// Exactly one of Enable or Disable must be given before anything else runs.
			CheckForConflictingParameters();
			if (!CommonCode.isTheiSCSIOS())
			{
				throw new Exception(OutputMessages.FailedGetISCSICrashDump);
			}
			// Opened writable outside the try, so a failure to open this key is not replaced by
			// the set-failure message.
			RegistryKey networkClassKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E97B-E325-11CE-BFC1-08002BE10318}", true);
			RegistryKey iSCSIKeyParams = null;
			RegistryKey iSCSILinkage = null;

			try
			{
				iSCSIKeyParams = CommonCode.GetIscsiInitiatorKey(networkClassKey, true);
				if (iSCSIKeyParams != null)
				{
					if (bInput_Enable)
					{
						// The returned key is kept only so that the finally block can dispose it.
						iSCSILinkage = CommonCode.CheckISCSIInitiator(networkClassKey);
						iSCSIKeyParams.SetValue("DumpMiniPort", "iSCSDump.sys");
					}
					else if (bInput_Disable)
					{
						// The value is checked before deleting, so disabling when the dump is
						// already off still reports success.
						if (iSCSIKeyParams.GetValue("DumpMiniPort") != null)
						{
							iSCSIKeyParams.DeleteValue("DumpMiniPort");
						}
					}
					WriteObject(OutputMessages.SuccessSetISCSICrashDump, true);
				}
				else
				{
					// A missing initiator key reaches the catch, which replaces this and every
					// other failure with the set-failure message.
					throw new Exception();
				}
			}
			catch
			{
				throw new Exception(OutputMessages.FailedSetISCSICrashDump);
			}
			finally
			{
				if (networkClassKey != null)
				{
					networkClassKey.Dispose();
				}
				if (iSCSIKeyParams != null)
				{
					iSCSIKeyParams.Dispose();
				}
				if (iSCSILinkage != null)
				{
					iSCSILinkage.Dispose();
				}
			}
		}
		/// <summary>
		/// Throws InvalidParameterSet when both switches are given or when neither is.
		/// </summary>
		protected void CheckForConflictingParameters()
		{
			//If multiple override settings specified generate an error
			if (bInput_Enable && bInput_Disable) { throw new Exception(OutputMessages.InvalidParameterSet); }
			//Make sure at least one of the selection criteria is met
			if (!(bInput_Enable || bInput_Disable)) { throw new Exception(OutputMessages.InvalidParameterSet); }
		}
	}
	#endregion

	/// <summary>
	/// Plain holder for per-port virtualization counters. Every field is typed object, so any value
	/// can be stored without conversion.
	/// </summary>
	class VirtualizationStats
	{
		public object AdapterName;
		public object Type;
		public object VportID;
		public object CPUID;
		public object RxPackets;
		public object TxPackets;
	}

	/// <summary>
	/// Plain holder for one DCB setting's name, display name and display value.
	/// </summary>
	class DcbSetting
	{
		public object Name;
		public object DisplayName;
		public object DisplayValue;
	}
	/// <summary>
	/// Plain holder for adapter status values, each raw value paired with a string form.
	/// </summary>
	class AdapterStats
	{
		public object Name;
		public object LinkStatus;
		public object MediaType;
		public object MediaTypeString;
		public object DeviceStatus;
		public object DeviceStatusString;
		public object Temperature;
		public object TemperatureString;
		public object EEE;
		public object EEEString;
	}
};
