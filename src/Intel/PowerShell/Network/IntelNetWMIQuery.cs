/*
 * Wraps one local CIM session bound to a namespace (root\intelncs2 by default) and uses it to read
 * and change Intel network objects: physical adapters, teams and VLANs. Lookup helpers turn names
 * into WQL WHERE text through WQLWhereFormat, which escapes values and maps * and ? to WQL
 * wildcards, then run it through WQLSelectQuery; results are copied into arrays or lists before
 * return. Calls that change objects take a lock object before calling the session; set, remove and
 * create release it again, while InvokeMethod leaves it held until CleanUp. The current lock state
 * is passed into the enumeration options of later queries, and name lookups report misses to the
 * calling cmdlet unless the caller limits errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.Runtime.InteropServices;


namespace Intel.PowerShell.Network
{
    public class IntelNetWMIQuery : PSCmdlet
    {
        /// <summary>
        /// Supplies the CIM operation options for every session call and is taken and released
        /// through BeginLock and RemoveLock, passing this instance as the holder.
        /// </summary>
        private IntelNetWMILockObject  IntelNetLockObject = null;
        /// <summary>
        /// Tracks whether this instance holds the lock, so BeginLock and RemoveLock each act only
        /// on a real change of state and nested calls do not lock or unlock twice.
        /// </summary>
        bool bLocked = false;

        /// <summary>
        /// Every query, method call and instance change in this class goes through this one
        /// session.
        /// </summary>
        public CimSession Session;
        /// <summary>
        /// Namespace passed with every session call; set once by the constructor.
        /// </summary>
        public string NameSpace;

        #region Constructor Destructor for CimSession
        /// <summary>
        /// A null computer name makes CimSession.Create open a session to the local machine.
        /// </summary>
        public IntelNetWMIQuery(string NameSpaceString = "root\\intelncs2")
        {
            Session = CimSession.Create(null);
            NameSpace = NameSpaceString;

            IntelNetLockObject = new IntelNetWMILockObject();
        }

        /// <summary>
        /// Releases any lock still held before closing the session, since InvokeMethod can leave
        /// the lock taken.
        /// </summary>
        ~IntelNetWMIQuery()
        {
            CleanUp();
            Session.Close();
        }

        void BeginLock()
        {
            // Skipping the call when already locked makes repeated BeginLock calls harmless, e.g.
            // two InvokeMethod calls in a row lock only once.
            if (bLocked != true)
            {
                IntelNetLockObject.BeginLock(this);
                bLocked = true;
            }

        }

        void RemoveLock()
        {
            // Only a held lock is released, so CleanUp can be called whether or not any locking
            // call ran.
            if (bLocked == true)
            {
                IntelNetLockObject.RemoveLock(this);
                bLocked = false;
            }
        }

        /// <summary>
        /// Public way to release the lock left by InvokeMethod; the finalizer also calls it.
        /// </summary>
        public void CleanUp()
        {
            RemoveLock();
        }

        #endregion

        #region Method
        /// <summary>
        /// Takes the lock and leaves it held after the call; the context value is handed to the
        /// lock object to build the method options.
        /// </summary>
        public CimMethodResult InvokeMethod(CimInstance Class, string szMethod, CimMethodParametersCollection MethodParamInput = null, int context = -1)
        {
            BeginLock();

            return Session.InvokeMethod(NameSpace, Class, szMethod, MethodParamInput, IntelNetLockObject.GetInvokeMethodOptions(context));

        }

        /// <summary>
        /// Same as the instance overload, but calls a static method by class name.
        /// </summary>
        public CimMethodResult InvokeMethod(string ClassName, string szMethod, CimMethodParametersCollection MethodParamInput = null, int context = -1)
        {
            BeginLock();

            return Session.InvokeMethod(NameSpace, ClassName, szMethod, MethodParamInput, IntelNetLockObject.GetInvokeMethodOptions(context));

        }
        

        #endregion
        #region WMIObject
        /// <summary>
        /// Takes the lock only for the write, then releases it so later reads do not see this
        /// instance as the holder.
        /// </summary>
        public void SetObject(CimInstance moClass)
        {
            BeginLock();
            
            Session.ModifyInstance(NameSpace, moClass, IntelNetLockObject.GetPutOptions());
            RemoveLock();
        }

        /// <summary>
        /// Deletes the instance in the namespace, locking just for the duration of the delete.
        /// </summary>
        public void RemoveObject(CimInstance moClass)
        {
            BeginLock();

            Session.DeleteInstance(NameSpace, moClass, IntelNetLockObject.GetPutOptions());
            RemoveLock();

        }

        /// <summary>
        /// Reads the class schema and returns a new, unsaved instance of it whose properties the
        /// caller fills in before passing it to CreateObject.
        /// </summary>
        public CimInstance GetClassDefObj(string strClass)
        {

            CimClass EmptyClass = Session.GetClass(NameSpace, strClass, IntelNetLockObject.GetObjectGetOptions());

            return new CimInstance(EmptyClass);

        }

        /// <summary>
        /// Creates the instance on the server under the lock, using the same put options as modify
        /// and delete.
        /// </summary>
        public void CreateObject(CimInstance Class)
        {
            BeginLock();

            Session.CreateInstance(NameSpace, Class, IntelNetLockObject.GetPutOptions());

            RemoveLock();
        }

        public CimInstance[] AssociationQuery(CimInstance SourceObject, string ResultClass)
        {
            // Only the result class filters the associations; association class and both roles are
            // left null, so every association of the source object is followed.
            IEnumerable<CimInstance> queryInstance = Session.EnumerateAssociatedInstances(NameSpace, SourceObject, null, ResultClass, null, null, IntelNetLockObject.GetEnumerationOptions(bLocked, -1));
            List<CimInstance> Instances = new List<CimInstance>();

            // Copying the lazy enumeration into a list runs the whole CIM operation here, before
            // the caller sees the array.
            foreach(CimInstance Instance in queryInstance)
            {
                Instances.Add(Instance);
            }

            return Instances.ToArray();
        }

        public CimInstance[] ReferencesQuery(CimInstance SourceObject, string AssociatedClass)
        {
            // Returns the association instances themselves, limited to AssociatedClass, rather
            // than the objects at their other end.
            IEnumerable<CimInstance> queryInstance = Session.EnumerateReferencingInstances(NameSpace, SourceObject, AssociatedClass, null, IntelNetLockObject.GetEnumerationOptions(bLocked, -1));
            List<CimInstance> Instances = new List<CimInstance>();

            foreach (CimInstance Instance in queryInstance)
            {
                Instances.Add(Instance);
            }

            return Instances.ToArray();
        }

        /// <summary>
        /// Builds SELECT * FROM Class with an optional WHERE; e.g. Class "IANet_VLAN" and where
        /// "VLANNumber = '10' " give SELECT * FROM IANet_VLAN WHERE VLANNumber = '10' .
        /// </summary>
        public CimInstance[] WQLSelectQuery(string Class, string where = null, int context = -1)
        {
            StringBuilder query = new StringBuilder("SELECT * FROM ");

            query.Append(Class);

            // A null where selects every instance of the class; the where text is appended as
            // given, so it should come from WQLWhereFormat to be escaped.
            if (where != null)
            {
                query.AppendFormat(" WHERE {0}", where);
            }

            // The lock state is passed so the lock object can build options that match whether
            // this instance holds the lock.
            CimOperationOptions options = IntelNetLockObject.GetEnumerationOptions(bLocked, context);

            IEnumerable<CimInstance> queryInstance = Session.QueryInstances(NameSpace, "WQL", query.ToString(), options);

            List<CimInstance> Instances = new List<CimInstance>();

            foreach (CimInstance Instance in queryInstance)
            {
                Instances.Add(Instance);
            }
            return Instances.ToArray();
        }
        
        
        #endregion

        #region Utillity
        
        /// <summary>
        /// Parallel arrays for WQLWhereFormat: WhereProp, WhereValue and WhereOp are read at the
        /// same index, and WhereComboOp holds the joining operator for each gap between clauses, so
        /// it needs one fewer entry than WhereProp.
        /// </summary>
        public class WhereObject
        {
            public String[] WhereProp = null;
            public String[] WhereValue = null;
            public String[] WhereOp = null;
            public String[] WhereComboOp = null;

            /// <summary>
            /// Optional group matching one property against several values with one operator; the
            /// values are joined with OR inside parentheses.
            /// </summary>
            public String WhereValueArrayProp = null;
            public String[] WhereValueArray = null;
            public String WhereValueArrayOp = null;
        };

        /// <summary>
        /// Backslashes are doubled before quotes get their backslash, so the added escape
        /// characters are not doubled again; e.g. a\b'c becomes a\\b\'c.
        /// </summary>
        private static string EscapeWqlValue(string Value)
        {
            if (Value == null)
            {
                return null;
            }

            return Value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
        

        /// <summary>
        /// Builds the WHERE text from a WhereObject; WhereProp must be non-null, WhereOp and
        /// WhereValue at least as long, and WhereComboOp present whenever there are two or more
        /// clauses.
        /// </summary>
        public string WQLWhereFormat(WhereObject oWhere)
        {
            StringBuilder query = new StringBuilder();

            for(int i = 0; i < oWhere.WhereProp.Length; i++)
            {
                // For LIKE the PowerShell wildcards * and ? become WQL % and _, e.g. Intel*
                // becomes Intel%; the change is written back into the caller's WhereValue array.
                if (oWhere.WhereOp[i].Equals("LIKE", StringComparison.OrdinalIgnoreCase))
                {
                    oWhere.WhereValue[i] = oWhere.WhereValue[i].Replace("*", "%");
                    oWhere.WhereValue[i] = oWhere.WhereValue[i].Replace("?", "_");

                }

                // Each clause ends with a space, e.g. Name like 'Intel%' , so the next operator
                // can be appended straight after.
                query.AppendFormat("{0} {1} '{2}' ",oWhere.WhereProp[i],oWhere.WhereOp[i],EscapeWqlValue(oWhere.WhereValue[i]));

                // The joining operator is added only between clauses, never after the last one.
                if ( (i+1) != oWhere.WhereProp.Length)
                {
                    query.AppendFormat("{0} ",oWhere.WhereComboOp[i]);
                }
                
            }

            // The value group is always attached with AND to whatever text came before it.
            if (oWhere.WhereValueArray != null)
            {
                query.AppendFormat("AND (");

                for (int i = 0; i < oWhere.WhereValueArray.Length; i++)
                {
                    // The same wildcard mapping applies to the value group, rewriting the caller's
                    // WhereValueArray in place.
                    if (oWhere.WhereValueArrayOp.Equals("LIKE", StringComparison.OrdinalIgnoreCase))
                    {
                        oWhere.WhereValueArray[i] = oWhere.WhereValueArray[i].Replace("*", "%");
                        oWhere.WhereValueArray[i] = oWhere.WhereValueArray[i].Replace("?", "_");

                    }

                    // E.g. property ParentId, op = and values a and b give AND (ParentId = 'a' OR
                    // ParentId = 'b' ).
                    query.AppendFormat("{0} {1} '{2}' ", oWhere.WhereValueArrayProp, oWhere.WhereValueArrayOp, EscapeWqlValue(oWhere.WhereValueArray[i]));

                    if ((i + 1) != oWhere.WhereValueArray.Length)
                    {
                        query.AppendFormat("OR ");
                    }

                }
                query.AppendFormat(")");
            }

            return query.ToString();
        }

        /// <summary>
        /// Array form of the WhereObject builder without the value group; WhereCombOp may be null
        /// only when WhereProp has one element, as no joining operator is read then.
        /// </summary>
        public string WQLWhereFormat(String[] WhereProp,String[] WhereValue, String[] WhereOp, String[] WhereCombOp = null )
        {
            StringBuilder query = new StringBuilder();

            for (int i = 0; i < WhereProp.Length; i++)
            {
                // Translates * and ? to % and _ for LIKE before escaping, writing the result back
                // into the caller's WhereValue array.
                if (WhereOp[i].Equals("LIKE", StringComparison.OrdinalIgnoreCase))
                {
                    WhereValue[i] = WhereValue[i].Replace("*", "%");
                    WhereValue[i] = WhereValue[i].Replace("?", "_");

                }

                // E.g. props Name and OriginalDisplayName, value X, op like and combinator OR give
                // Name like 'X' OR OriginalDisplayName like 'X' .
                query.AppendFormat("{0} {1} '{2}' ", WhereProp[i], WhereOp[i], EscapeWqlValue(WhereValue[i]));

                if ((i + 1) != WhereProp.Length)
                {
                    query.AppendFormat("{0} ", WhereCombOp[i]);
                }

            }

            return query.ToString();
        }
        #endregion


        #region Adapter

        /// <summary>
        /// Picks its source by precedence: names first, then adapter objects, else all present
        /// adapters; the other arguments are ignored once one source is used.
        /// </summary>
        public List<CimInstance> GetAdapterObjects(Cmdlet cmdletObj,bool bLimitError,string[] szAdapterNameArray = null, CimInstance[] AdapterArray = null )
        {
            List<CimInstance> Out = new List<CimInstance>();

            Boolean valid = true;

            if (szAdapterNameArray != null)
            {
                foreach (string AdapterName in szAdapterNameArray)
                {

                    // Each name is matched with LIKE against both Name and OriginalDisplayName, so
                    // a pattern such as Intel* can return several adapters.
                    string[] WhereProp     = { "Name", "OriginalDisplayName" };
                    string[] WhereValue    = { AdapterName, AdapterName };
                    string[] WhereOp       = { "like", "like" };
                    string[] WhereCombOp   = { "OR" };

                    string where = WQLWhereFormat(WhereProp, WhereValue, WhereOp, WhereCombOp);

                    CimInstance[] result = GetPresentAdapters(where, null);
                    // The valid flag limits the report to one error per call, for the first name
                    // that matches nothing; later names still run and add whatever they find.
                    if (!bLimitError && valid && result.Length == 0)
                    {
                        cmdletObj.WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter),OutputMessages.GenericQuailifiedErrorID ,ErrorCategory.InvalidData,szAdapterNameArray));
                        valid = false;
                    }

                    foreach (CimInstance i in result)
                    {
                        Out.Add(i);
                    }
                }
            }
            else if (AdapterArray != null)
            {

                /* Validate the Array */
                foreach (CimInstance AdapterObj in AdapterArray)
                {

                    // Objects of another class are reported and skipped; the rest are read again
                    // from the server so the returned copies are current.
                    if (!CommonCode.ValidateClass(AdapterObj, "IANet_PhysicalEthernetAdapter"))
                    {
                        cmdletObj.WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidData, AdapterArray));
                        continue;
                    }

                    Out.Add(Session.GetInstance(NameSpace, AdapterObj));
                }

            }
            else
            {
                CimInstance[] Adapters = GetPresentAdapters(null, null);

                foreach (CimInstance Obj in Adapters)
                {
                    Out.Add(Obj);
                }
            }
            // All three branches end here, so the recovery-mode check sees the final list
            // whichever source was used.
            CommonCode.CheckForRecoveryMode(this, cmdletObj, Out);

            return Out;
        }

        /// <summary>
        /// Single-adapter form: a name uses exact = matches instead of LIKE, and a missing match or
        /// wrong class stops the cmdlet with a terminating error unless errors are limited; with
        /// neither argument it returns null.
        /// </summary>
        public CimInstance GetAdapterObject(Cmdlet cmdletObj, bool bLimitError, string szAdapterName = null, CimInstance InputAdapter = null)
        {
            CimInstance Return = null;

            if (szAdapterName != null)
            {

                string[] WhereProp = { "Name", "OriginalDisplayName" };
                string[] WhereValue = { szAdapterName, szAdapterName };
                string[] WhereOp = { "=", "=" };
                string[] WhereCombOp = { "OR" };

                string where = WQLWhereFormat(WhereProp, WhereValue, WhereOp, WhereCombOp);



                // Only the first present adapter is kept if the name matches more than one; a null
                // from CommonCode.First is treated as no match below.
                Return = CommonCode.First(GetPresentAdapters(where, null));

                if (!bLimitError && Return == null)
                {
                    cmdletObj.ThrowTerminatingError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidString, "Name")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidData, szAdapterName));

                }


            }
            else if (InputAdapter != null)
            {
                /* Validate the Adapter object */
                if (!CommonCode.ValidateClass(InputAdapter, "IANet_PhysicalEthernetAdapter"))
                {
                    cmdletObj.ThrowTerminatingError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidObject, "Adapter")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidData, InputAdapter));
                }
                else
                {
                    // Re-reads the passed adapter from the server so the caller gets current
                    // property values.
                    Return = GetUpdatedObject(InputAdapter);
                }
            }
            return Return;
        }
        /// <summary>
        /// Queries physical adapters and drops those whose AdapterStatus has every HW_MISSING bit
        /// set; the IntelNetLockObject parameter is not read here.
        /// </summary>
        public CimInstance[] GetPresentAdapters(string Where, IntelNetWMILockObject IntelNetLockObject)
        {
            CimInstance[] AdapterArray = WQLSelectQuery("IANet_PhysicalEthernetAdapter", Where);


            List<CimInstance> realAdapterArray = new List<CimInstance>();

            foreach (CimInstance Adapter in AdapterArray)
            {
                // The cast unboxes AdapterStatus, so the property must hold a UInt32 value.
                UInt32 uHwMissing = (UInt32)Adapter.CimInstanceProperties["AdapterStatus"].Value & Constants.HW_MISSING;

                if (uHwMissing != Constants.HW_MISSING)
                {
                    realAdapterArray.Add(Adapter);
                }
            }
            return (realAdapterArray.ToArray());
        }

        #endregion

        #region Teams

        /// <summary>
        /// Picks its source by precedence: team names, then a member adapter, then team objects,
        /// else every team.
        /// </summary>
        public List<CimInstance> GetTeamObjects(Cmdlet cmdletObj,bool bLimitError, string[] szTeamNameArray = null, CimInstance[] TeamObjArray = null, CimInstance MemeberAdapter = null)
        {

            List<CimInstance> Out = new List<CimInstance>();
            Boolean valid = true;

            if (szTeamNameArray != null)
            {
                
                foreach (string TeamName in szTeamNameArray)
                {
                    // Each team name is tried with LIKE against both TeamName and Team, joined
                    // with OR.
                    string[] WhereProp   = { "TeamName","Team"};
                    string[] WhereValue  = { TeamName,TeamName };
                    string[] WhereOp     = { "like","Like" };
                    string[] WhereCombOp = { "OR" };

                    string where = WQLWhereFormat(WhereProp, WhereValue, WhereOp, WhereCombOp);

                    CimInstance[] result = WQLSelectQuery("IANet_TeamofAdapters", where);

                    /* Invaild Case. */
                    if ( !bLimitError && valid && result.Length == 0)
                    {
                        cmdletObj.WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidString, "TeamName")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidData, szTeamNameArray));
                        valid = false;
                    }

                    foreach (CimInstance i in result)
                    {
                        Out.Add(i);
                    }

                }
            }
            else if (MemeberAdapter != null)
            {
                // A wrong-class member adapter ends the lookup at once and returns an empty list.
                if (!CommonCode.ValidateClass(MemeberAdapter, "IANet_PhysicalEthernetAdapter"))
                {
                    cmdletObj.WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidObject, "MemberOfTheTeam")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidData, MemeberAdapter));
                    return Out;
                }

                // Finds the membership associations that reference this adapter; GroupComponent of
                // the first one refers to the team, which is then read in full.
                CimInstance[] result =ReferencesQuery(MemeberAdapter, "IANet_TeamedMemberAdapter");

                if (result.Length != 0)
                {
                    CimInstance firstResult = CommonCode.First(result);

                    CimInstance ciTeam = GetUpdatedObject((CimInstance)firstResult.CimInstanceProperties["GroupComponent"].Value);

                    Out.Add(ciTeam);
                }

            }
            else if (TeamObjArray != null)
            {
                
                /* Validate the Array */
                foreach (CimInstance TObj in TeamObjArray)
                {

                    // Passed team objects of the right class are returned as given, without
                    // reading them again from the server.
                    if (!CommonCode.ValidateClass(TObj, "IANet_TeamofAdapters"))
                    {
                        cmdletObj.WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidObject, "Team")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidData, TeamObjArray));
                        continue;
                    }
                    Out.Add(TObj);
                }
            }
            else
            {
                CimInstance[] result = WQLSelectQuery("IANet_TeamofAdapters");

                foreach(CimInstance TObj in result)
                {
                    Out.Add(TObj);
                }
            }
            return Out;
        }
        #endregion

        #region Parent
        /// <summary>
        /// Resolves parents that can be either adapters or teams; with neither names nor objects it
        /// returns an empty list.
        /// </summary>
        public List<CimInstance> GetParentObject(Cmdlet cmdletObj, bool bLimitErrors, string[] szParentNameArray = null, CimInstance[] ParentArray = null)
        {
            List<CimInstance> Out = new List<CimInstance>();
            Boolean valid = true;

            if (szParentNameArray != null)
            {
                /*
                 * Query for Adapter/Team name
                 * 
                 */
                foreach (string ParentName in szParentNameArray)
                {
                    // Each name is looked up as a present adapter by Name or OriginalDisplayName,
                    // then as a team by TeamName or Team, and both result sets are kept.
                    string[] InputAdapteWhereProp    =   { "Name","OriginalDisplayName" };
                    string[] InputAdapteWhereValue   =   { ParentName,ParentName };
                    string[] InputAdapteWhereOp      =   { "like","like" };
                    string[] InputAdapteWhereCombOp  =   { "OR" };

                    string whereQuery = WQLWhereFormat(InputAdapteWhereProp, InputAdapteWhereValue, InputAdapteWhereOp, InputAdapteWhereCombOp);

                    CimInstance[] TempPar = GetPresentAdapters(whereQuery, null);
                    foreach(CimInstance i in TempPar)
                    {
                        Out.Add(i);
                    }

                    string[] InputTeamWhereProp     =   { "TeamName","Team" };
                    string[] InputTeamWhereValue    =   { ParentName, ParentName };
                    string[] InputTeamWhereOp       =   { "like","Like" };
                    string[] InputTeamWhereCombOp   =   { "OR" };

                    whereQuery = WQLWhereFormat(InputTeamWhereProp, InputTeamWhereValue, InputTeamWhereOp, InputTeamWhereCombOp);

                    CimInstance[] TempTeam = WQLSelectQuery("IANet_TeamofAdapters", whereQuery);

                    foreach(CimInstance i in TempTeam)
                    {
                        Out.Add(i);
                    }

                    // An error is reported only when a name matches neither an adapter nor a team,
                    // and at most once per call.
                    if (!bLimitErrors && valid && TempTeam.Length == 0 && TempPar.Length == 0)
                    {
                        cmdletObj.WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidString, "ParentName")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidData, szParentNameArray));
                        valid = false;
                    }


                }



            }
            else if (ParentArray != null)
            {
                /*
                 * Validate the array.
                 */
                foreach (CimInstance ParentObj in ParentArray)
                {
                    // Objects pass if they are either a physical adapter or a team; all others are
                    // reported and skipped.
                    if (!CommonCode.ValidateClass(ParentObj, "IANet_PhysicalEthernetAdapter") &&
                        !CommonCode.ValidateClass(ParentObj, "IANet_TeamofAdapters"))
                    {
                        cmdletObj.WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidObject, "Parent")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidData, ParentArray));
                        continue;
                    }
                    Out.Add(ParentObj);
                }

            }

            return Out;
        }
        #endregion

        #region VLAN

        /// <summary>
        /// Selects VLANs by the combination of arguments: IDs with parents, IDs alone, parents
        /// alone, or none for every VLAN.
        /// </summary>
        public List<CimInstance> GetVlans(List<CimInstance> ParentList = null, string[] szVlanIDs = null)
        {
            List<CimInstance> Out = new List<CimInstance>();


            if (szVlanIDs != null)
            {
                // With parents, each VLAN ID is checked against each parent separately, so the
                // result can hold one VLAN per ID and parent pair.
                if (!CommonCode.ListIsNullOrEmpty(ParentList))
                {
                    foreach (string VlanId in szVlanIDs)
                    {
                        foreach (CimInstance i in ParentList)
                        {
                            String Prop = null;
                            // A VLAN's ParentId holds a team's Name or an adapter's DeviceID, so
                            // the key property depends on the parent's class.
                            if (CommonCode.ValidateClass(i, "IANet_TeamOfAdapters"))
                            {
                                Prop = "Name";
                            }
                            else
                            {
                                Prop = "DeviceID";
                            }

                            String[] WhereProp = { "ParentId","VLANNumber" };
                            // E.g. parent DeviceID x and ID 10 give ParentId = 'x' AND VLANNumber
                            // = '10' ; the property value must be non-null for ToString.
                            String[] WhereValue = { i.CimInstanceProperties[Prop].Value.ToString(),VlanId };
                            String[] WhereOp = { "=","=" };
                            String[] WhereCombOp = { "AND" };

                            String where = WQLWhereFormat(WhereProp, WhereValue, WhereOp, WhereCombOp);
                            // Only the first match is kept for each pair; pairs with no VLAN add
                            // nothing.
                            CimInstance vlan = CommonCode.First(WQLSelectQuery("IANet_VLAN", where));

                            if (vlan != null)
                            {
                                Out.Add(vlan);
                            }

                        }
                    }
                }
                else
                {
                    // Without parents every VLAN with the ID is returned, whichever adapter or
                    // team it sits on.
                    foreach (String VlanId in szVlanIDs)
                    {
                        String[] WhereProp = { "VLANNumber" };
                        String[] WhereValue = { VlanId };
                        String[] WhereOp = { "=" };

                        String where = WQLWhereFormat(WhereProp, WhereValue, WhereOp, null);

                        CimInstance[] result = WQLSelectQuery("IANet_VLAN", where);
                        foreach (CimInstance i in result)
                        {
                            Out.Add(i);
                        }
                    }
                }
            }
            else
            {
                // With parents but no IDs, all VLANs of each parent are collected in parent order.
                if (!CommonCode.ListIsNullOrEmpty(ParentList))
                {
                    foreach (CimInstance i in ParentList)
                    {
                        String Prop = null;

                        // Same key choice as above: Name for teams, DeviceID for anything else.
                        if (CommonCode.ValidateClass(i, "IANet_TeamOfAdapters"))
                        {
                            Prop = "Name";
                        }
                        else
                        {
                            Prop = "DeviceID";
                        }

                        String[] WhereProp = { "ParentId" };
                        String[] WhereValue = { i.CimInstanceProperties[Prop].Value.ToString() };
                        String[] WhereOp = { "=" };

                        String where = WQLWhereFormat(WhereProp, WhereValue, WhereOp, null);

                        CimInstance[] result = WQLSelectQuery("IANet_VLAN", where);

                        foreach(CimInstance j in result)
                        {
                            Out.Add(j);
                        }
                    }
                }
                else
                {
                    // No IDs and no parents returns every VLAN in the namespace.
                    CimInstance[] result = WQLSelectQuery("IANet_VLAN");

                    foreach(CimInstance i in result)
                    {
                        Out.Add(i);
                    }
                }
            }

            return Out;
        }

        #endregion

        #region GeneralCmdletUtil
        /// <summary>
        /// Reads the instance again from the server by its keys, returning a fresh copy rather than
        /// changing the one passed in.
        /// </summary>
        public CimInstance GetUpdatedObject(CimInstance Object)
        {
            return Session.GetInstance(NameSpace, Object, IntelNetLockObject.GetObjectGetOptions());
        }
        /// <summary>
        /// Builds a WMI-style object path, e.g. \\SERVER\root\intelncs2:IANet_VLAN.Name="v"; with
        /// bRelative only the class name and keys are written.
        /// </summary>
        public string GetObjectPath(CimInstance Object, bool bRelative = false)
        {
            
            StringBuilder output = new StringBuilder();

            if (bRelative)
            {
                output.Append(Object.CimSystemProperties.ClassName);
            }
            else
            {
                // The server name is upper-cased and forward slashes in the namespace become
                // backslashes, matching the classic path form.
                output.AppendFormat(@"\\{0}\{1}:{2}"
                                            , Object.CimSystemProperties.ServerName.ToUpper()
                                            , Object.CimSystemProperties.Namespace.Replace("/", @"\")
                                            , Object.CimSystemProperties.ClassName
                                            );
            }

            // The first key is preceded by a dot and every later key by a comma, in the order the
            // class declares its properties.
            bool bFirstKey = true;
            /* Build the key part of the path from the properties marked with the key qualifier. */
            foreach (CimPropertyDeclaration prop in Object.CimClass.CimClassProperties)
            {
                foreach (CimQualifier qualifier in prop.Qualifiers)
                {
                    if (qualifier.Name == "key")
                    {
                        if (bFirstKey)
                        {
                            output.Append(".");
                            bFirstKey = false;
                        }
                        else
                        {
                            output.Append(",");
                        }
                        // Every key property must have a non-null value here, because ToString is
                        // called on it.
                        output.AppendFormat(@"{0}=""{1}""",prop.Name, Object.CimInstanceProperties[prop.Name].Value.ToString());
                        // Leaving the qualifier loop once the key qualifier is found keeps each
                        // property from being written twice.
                        break;
                    }
                }
            }
            
            return output.ToString();
        }
        #endregion





    }



}
