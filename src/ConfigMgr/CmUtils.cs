/*
 * Builds and runs ConfigMgr provider operations for the local site server through one shared
 * WqlConnectionManager. Connect must succeed before any other call. Disconnect closes and disposes
 * that same instance; since the field is never reassigned, a later Connect reuses the disposed
 * object. The public methods log and then pass to private helpers: collection membership changes
 * go through a collection lookup and a rule check, and computer deletion goes through a name
 * lookup. Helpers log SMS and general exceptions through Globals.Log and swallow them, so callers
 * get null or nothing on failure rather than an exception.
 */
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System;
using System.Collections.Generic;
using RennoVan.Common;

namespace RennoVan.ConfigMgr
{
    public static class CmUtils
    {
        /// <summary>
        /// Single connection shared by every method in this class, created when the type is first
        /// used. Connect binds it to the local machine name, so the code assumes it runs on the
        /// site server.
        /// </summary>
        private static WqlConnectionManager _con = new WqlConnectionManager();

        /// <summary>
        /// Connect to CM Site
        /// </summary>
        /// <returns>True if successful, false if failed.</returns>
        public static bool Connect()
        {
            return _con.Connect(Environment.MachineName);
        }

        /// <summary>
        /// Diconnect from CM Site
        /// </summary>
        public static void Disconnect()
        {
            // Errors from closing or disposing are ignored, so Disconnect never throws, even if
            // Connect was never called or failed.
            try
            {
                _con.Close();
                _con.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a SQL connection string for the site database read from the site definition in
        /// WMI, or null if the lookup fails or the server or database name is empty.
        /// </summary>
        public static string GetSqlConnection()
        {
            string sqlServerName = string.Empty;
            string SQLDatabaseName = string.Empty;
            string SQLPort = string.Empty;
            try
            {
                // The LIKE pattern with a trailing % matches site definitions whose server name
                // begins with the local machine name, such as a fully qualified name.
                string getSCISite = "SELECT * FROM SMS_SCI_SiteDefinition WHERE SiteServerName Like '" + Environment.MachineName + "%'";

                foreach (IResultObject site in _con.QueryProcessor.ExecuteQuery(getSCISite)) //Should only be one configuration record on CAS/Primary
                {
                    if (site != null)
                    {
                        sqlServerName = site["SQLServerName"].StringValue;
                        SQLDatabaseName = site["SQLDatabaseName"].StringValue;

                        // The port comes from the embedded property list rather than a top-level
                        // field, so it is read through EmbeddedProperties and its Value entry.
                        SQLPort = site.EmbeddedProperties["SQLServicePort"]["Value"].StringValue;
                        // Only the first non-null record is used; later matches are ignored.
                        break;
                    }
                   
                }

                if (string.IsNullOrEmpty(sqlServerName) || string.IsNullOrEmpty(SQLDatabaseName))
                {
                    Globals.Log.Error("Failed to get DB connection information from WMI.");
                    return null;
                }
                else
                {
                    // A named instance arrives inside the database name as "INSTANCE\DATABASE".
                    // For example, "INST01\CM_ABC" gives instance "INST01" and database "CM_ABC".
                    // Without a backslash, the instance is empty and the database name is kept as
                    // is.
                    string ServerInstance = SQLDatabaseName.Contains("\\") ? SQLDatabaseName.Split('\\')[0] : string.Empty;
                    SQLDatabaseName = SQLDatabaseName.Contains("\\") ? SQLDatabaseName.Split('\\')[1] : SQLDatabaseName;
                    // The instance moves onto the server name, so server "SQL01" with instance
                    // "INST01" becomes "SQL01\INST01". With no instance, the server name is
                    // unchanged.
                    sqlServerName = string.IsNullOrEmpty(ServerInstance) ? sqlServerName : sqlServerName + "\\" + ServerInstance;

                    // With port "1433" the example yields
                    // Server='tcp:SQL01\INST01,1433';Database='CM_ABC' with Windows authentication
                    // and MARS enabled. An empty port still produces the comma.
                    return "Server='tcp:" + sqlServerName + "," + SQLPort + "';Database='" + SQLDatabaseName + "';Trusted_Connection=True;MultipleActiveResultSets=True";
                }
               
            }
            catch (SmsQueryException qe)
            {
                Globals.Log.Error(qe.Details);
            }
            catch (SmsException se)
            {
                Globals.Log.Error(se.Details);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }

            return null;
        }
        
        /// <summary>
        /// Add Computer to CM Collection
        /// </summary>
        /// <param name="ResourceId">Computer resource id.</param>
        /// <param name="CollID">Collection id as string, can be multiple if seperated by ':'. </param>
        public static void AddToCollection(string ResourceId, string CollID)
        {
            Globals.Log.Information("AddToCollection called for ResourceId: " + ResourceId + " Collections: " + CollID);

            char[] delim = { ':' };
            // Empty entries are dropped. For example, "ABC00010::ABC00020:" yields two IDs, and an
            // empty string yields none, so nothing is done.
            string[] CollIDs = CollID.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            foreach (string CollectionID in CollIDs)
            {
                // Each collection is handled on its own. A failure in one is logged inside
                // CreateDirectRule and does not stop the rest.
                CreateDirectRule(ResourceId, CollectionID);
            }
               
        }

        /// <summary>
        /// Create a direct membership rule for a CM Collection
        /// </summary>
        /// <param name="ResourceId">Computer resource id.</param>
        /// <param name="CollectionID">CM Collection ID.</param>
        private static void CreateDirectRule(string ResourceId, string CollectionID)
        {
            bool isMember = false;
            try
            {
                // A null result covers both "no such collection" and a query error that the lookup
                // already logged.
                WqlResultObject collection = GetCollectionWQLFromID(CollectionID);
                if (collection == null)
                {
                    Globals.Log.Error("CreateDirectRule: CollectionID: " + CollectionID + " not found.");
                    return;
                }
                // Reloads the full instance so that the lazy CollectionRules array is filled.
                // Query results leave it out, so without this call the existing rules could not be
                // checked.
                collection.Get();


                foreach (WqlResultObject membership in collection.GetArrayItems("CollectionRules"))
                {
                    // Only direct rules count. Resource IDs are compared after trimming and
                    // upper-casing, so " 2097152001" matches "2097152001". Query or include rules
                    // that happen to cover the resource do not stop a direct rule being added.
                    if (membership.ObjectClass.Equals("SMS_CollectionRuleDirect") && membership["ResourceID"].StringValue.ToUpper().Trim().Equals(ResourceId.ToUpper().Trim()))
                    {
                        isMember = true;
                        break;
                    }
                }

                // Returning here keeps the operation idempotent, so calling it twice adds no
                // duplicate rule.
                if (isMember)
                {
                    Globals.Log.Information("CreateDirectRule: ResourceId: " + ResourceId + " is already a member of CollectionID: " + CollectionID);
                    return;
                }


                Dictionary<string, object> inParams = new Dictionary<string, object>();
                IResultObject directRule = _con.CreateInstance("SMS_CollectionRuleDirect");
                // The rule names SMS_R_System as its class, so the ResourceID is read as a system
                // (computer) resource.
                directRule["ResourceClassName"].StringValue = "SMS_R_System";
                directRule["ResourceID"].StringValue = ResourceId;
                
                inParams.Add("collectionRule", directRule);
                // The rule instance is passed as the collectionRule parameter of the collection's
                // AddMembershipRule method.
                collection.ExecuteMethod("AddMembershipRule", inParams);

                //Collection Update
                Dictionary<string, object> updateParams = new Dictionary<string, object>();
                // Asks the site to re-evaluate membership so the new rule takes effect without
                // waiting for the schedule. The call takes no parameters, so the dictionary is
                // empty.
                collection.ExecuteMethod("RequestRefresh", updateParams);

            }
            catch (SmsQueryException qe)
            {
                Globals.Log.Error(qe.Details);
            }
            catch (SmsException se)
            {
                Globals.Log.Error(se.Details);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Get a CM Collection
        /// </summary>
        /// <param name="CollectionID">CM Collection ID.</param>
        /// <returns>CM Collection object as WqlResultObject.</returns>
        private static WqlResultObject GetCollectionWQLFromID(string CollectionID)
        {
            // Both sides are upper-cased, so the match ignores case. The trimmed ID is escaped
            // before it is placed inside the quoted literal.
            string wqlQuery = string.Format("SELECT * FROM SMS_Collection WHERE UPPER(CollectionID) = '{0}'",
                EscapeWql(CollectionID.ToUpper().Trim()));

            try
            {
                // Returns the first row of the lazily executed query. If there are no rows,
                // control falls through to the null return below.
                foreach (WqlResultObject result in _con.QueryProcessor.ExecuteQuery(wqlQuery))
                {
                    //There can only be 1 with this query
                    return result;
                }
            }
            catch (SmsQueryException qe)
            {
                Globals.Log.Error(qe.Details);
            }
            catch (SmsException se)
            {
                Globals.Log.Error(se.Details);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }

            return null;
        }

        /// <summary>
        /// Clears PXE flag for computer
        /// </summary>
        /// <param name="ResourceId">Resource id of computer to take out PXE advertisement flag.</param>
        public static void ClearPXEFlag(string ResourceId)
        {
            Globals.Log.Information("ClearPXEFlag called for Computer: " + ResourceId);
            // A single ID is wrapped into an array by the helper, which the provider method
            // expects.
            ClearPxeAdvertisementResource(ResourceId);
        }

        /// <summary>
        /// Clears PXE flag for a specific computer
        /// </summary>
        /// <param name="ResourceId">Resource id of computer to take out PXE advertisement flag.</param>
        private static void ClearPxeAdvertisementResource(string ResourceId)
        {
            try
            {
                List<string> ComputerResourceIDs = new List<string>();
                Dictionary<string, object> paramsDict = new Dictionary<string, object>();

                ComputerResourceIDs.Add(ResourceId);
                // ClearLastNBSAdvForMachines takes an array of resource IDs, so the single ID is
                // passed as a one-element string array.
                paramsDict.Add("ResourceIDs", ComputerResourceIDs.ToArray());

                // A static method call on the SMS_Collection class rather than on a collection
                // instance, so no collection ID is needed.
                IResultObject collOutParams = _con.ExecuteMethod("SMS_Collection", "ClearLastNBSAdvForMachines", paramsDict);
                if (collOutParams != null)
                {
                    // Zero means success. Other codes are only logged, and a null result is not
                    // reported at all.
                    int result = collOutParams["StatusCode"].IntegerValue;
                    if (result != 0)
                    {
                        Globals.Log.Error("ClearPXEFlag: ClearLastNBSAdvForMachines returned StatusCode: " + result + " for ResourceId: " + ResourceId);
                    }
                }
            }
            catch (SmsQueryException qe)
            {
                Globals.Log.Error(qe.Details);
            }
            catch (SmsException se)
            {
                Globals.Log.Error(se.Details);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Deletes a CM Computer object from the database
        /// </summary>
        /// <param name="ComputerName">Name of Computer to Delete in CM.</param>
        public static void DeleteDiscoveredSystems(string ComputerName)
        {
            DeleteDiscoveredComputersByName(ComputerName);
        }

        /// <summary>
        /// Deletes a CM Computer object from the database, Uses the WMI instance.
        /// </summary>
        /// <param name="sCompName">Name of Computer to Delete in CM.</param>
        private static void DeleteDiscoveredComputersByName(string sCompName)
        {
            // Null means no matching IDs or a failed lookup. The helper never returns an empty
            // list.
            List<string> ResourceIDs = GetMultipleComputerResIDFromName(sCompName);

            if (ResourceIDs == null)
            {
                Globals.Log.Information(string.Concat("DeleteDiscoveredComputersByName, no \"High\" ResourceIDs found for Computer: ", sCompName));
            }
            else
            {
                try
                {
                    foreach (string resourceID in ResourceIDs)
                    {
                        if (resourceID != null)
                        {
                            // Builds an instance path such as
                            // "SMS_R_System.ResourceID=2097152001". A non-numeric ID makes
                            // Convert.ToUInt32 throw, which the general catch logs.
                            string systemInstance = String.Format("SMS_R_System.ResourceID={0}", Convert.ToUInt32(resourceID));
                            IResultObject systemToDelete = _con.GetInstance(systemInstance);
                            // The try wraps the whole loop, so an exception on one resource stops
                            // deletion of every ID after it.
                            systemToDelete.Delete();
                        }
                    }
                }
                catch (SmsQueryException qe)
                {
                    Globals.Log.Error(qe.Details);
                }
                catch (SmsException se)
                {
                    Globals.Log.Error(se.Details);
                }
                catch (Exception e)
                {
                    Globals.Log.Error(e.Message);
                }
            }
        }

        // GetMultipleComputerResIDFromName, Since we might have some duplication within ConfigMgr we retreive all of them with the same name
        // in order to make sure the correct ResourceID is used
        private static List<string> GetMultipleComputerResIDFromName(string ComputerName)
        {
            List<string> ResourceIDs = new List<string>();
            string AllResourceIDs = string.Empty;
            // Matches on the upper-cased, trimmed, escaped name, so "pc01 " and "PC01" find the
            // same records, including duplicates sharing one name.
            string query = string.Format("SELECT * FROM SMS_R_System WHERE UPPER(name) = '{0}'", EscapeWql(ComputerName.ToUpper().Trim()));

            try
            {
                foreach (WqlResultObject r in _con.QueryProcessor.ExecuteQuery(query))
                {
                    string ResID = r["ResourceID"].StringValue;

                    // IDs not starting with '2' are skipped and never returned for deletion.
                    if (ResID.StartsWith("2")) // "High" resource ID's start with '2', "Low" ResourceID's start with '1'
                    {
                        ResourceIDs.Add(ResID);
                        // Builds a comma-joined list used only for logging. For example,
                        // "2097152001,2097152002," is logged with the trailing comma trimmed.
                        AllResourceIDs += ResID + ",";
                    }
                }

                if (ResourceIDs.Count > 0)
                {
                    Globals.Log.Information(String.Concat("Got ResourceIDs for: ", ComputerName, " IDs: ", AllResourceIDs.TrimEnd(new char[] { ',' })));
                }

                // An empty result becomes null. DeleteDiscoveredComputersByName tests for null,
                // not for a zero count.
                return (ResourceIDs.Count > 0 ? ResourceIDs : null);

            }
            catch (SmsQueryException qe)
            {
                Globals.Log.Error(qe.Details);
            }
            catch (SmsException se)
            {
                Globals.Log.Error(se.Details);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }

            return null;
        }

        /// <summary>
        /// Deletes ALL UDA objects for computer from the database
        /// </summary>
        /// <param name="ResourceId">Resource id of Computer for deleting UDA in CM.</param>
        public static void DeleteUDA(string ResourceId)
        {
            Globals.Log.Information("DeleteUDA called for ResourceId: " + ResourceId);
            DelUDA(ResourceId);
        }

        private static void DelUDA(string ResourceId)
        {
            // ResourceID is compared as a quoted string literal and is escaped first.
            string query = string.Format("SELECT * FROM SMS_UserMachineRelationship WHERE ResourceID = '{0}'", EscapeWql(ResourceId));
            try
            {
                foreach (WqlResultObject r in _con.QueryProcessor.ExecuteQuery(query))
                {
                    // Every relationship row for the resource is deleted. An exception stops the
                    // remaining deletions and is logged below.
                    r.Delete();
                }

            }
            catch (SmsQueryException qe)
            {
                Globals.Log.Error(qe.Details);
            }
            catch (SmsException se)
            {
                Globals.Log.Error(se.Details);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Removes Computer from the CM Collection
        /// </summary>
        /// <param name="ResourceId">Computer resource ID.</param>
        /// <param name="CollIDs">Collections seperated by ':'.</param>
        public static void RemoveFromCollection(string ResourceId, string CollIDs)
        {
            Globals.Log.Information("RemoveFromCollection called for ResourceId: '" + ResourceId + "', CollectionId(s): " + CollIDs);

            char[] delim = { ':' };
            // Same splitting as AddToCollection: empty entries between or after ':' are dropped.
            foreach (string CollectionID in CollIDs.Split(delim, StringSplitOptions.RemoveEmptyEntries))
            {
                RemoveDirectRule(ResourceId, CollectionID);
            }
        }

        /// <summary>
        /// Removes direct rules for each listed collection and then clears the PXE advertisement
        /// flag. Unlike RemoveFromCollection, it writes no entry log line.
        /// </summary>
        public static void RemoveFromOSDCollection(string ResourceId, string CollIDs)
        {
            char[] delim = { ':' };
            foreach (string CollectionID in CollIDs.Split(delim, StringSplitOptions.RemoveEmptyEntries))
            {
                RemoveDirectRule(ResourceId, CollectionID);
            }

            // Runs even if some or all removals failed or the collections were not found, because
            // RemoveDirectRule swallows its errors.
            ClearPxeAdvertisementResource(ResourceId);
        }

        /// <summary>
        /// Removes a direct membership rule for CM Collection
        /// </summary>
        /// <param name="ResourceId">Computer resource ID.</param>
        /// <param name="CollectionID">CM Collection ID.</param>
        private static void RemoveDirectRule(string ResourceId, string CollectionID)
        {
            bool isMember = false;

            try
            {
                WqlResultObject collection = GetCollectionWQLFromID(CollectionID);
                if (collection == null)
                {
                    Globals.Log.Error("RemoveDirectRule: CollectionID: " + CollectionID + " not found.");
                    return;
                }
                // As in CreateDirectRule, the instance must be reloaded so CollectionRules is
                // filled before membership is checked.
                collection.Get();


                foreach (WqlResultObject membership in collection.GetArrayItems("CollectionRules"))
                {
                    // The check uses the same trimmed, case-insensitive comparison as
                    // CreateDirectRule, limited to direct rules.
                    if (membership.ObjectClass.Equals("SMS_CollectionRuleDirect") && membership["ResourceID"].StringValue.ToUpper().Trim().Equals(ResourceId.ToUpper().Trim()))
                    {
                        isMember = true;
                        break;
                    }
                }

                // If there is no direct rule for the resource, nothing is deleted and no refresh
                // is requested.
                if (!isMember)
                {
                    Globals.Log.Information("RemoveDirectRule: ResourceId: " + ResourceId + " is not a member of CollectionID: " + CollectionID);
                    return;
                }


                Dictionary<string, object> inParams = new Dictionary<string, object>();
                IResultObject directRule = _con.CreateInstance("SMS_CollectionRuleDirect");
                // The rule passed to DeleteMembershipRule carries only the ResourceID.
                // ResourceClassName is not set, unlike when the rule is added.
                directRule["ResourceID"].StringValue = ResourceId;
                
                inParams.Add("collectionRule", directRule);
                collection.ExecuteMethod("DeleteMembershipRule", inParams);

                Dictionary<string, object> updateParams = new Dictionary<string, object>();
                // Requests a membership re-evaluation after the rule is removed, as is done after
                // adding one.
                collection.ExecuteMethod("RequestRefresh", updateParams);

            }
            catch (SmsQueryException qe)
            {
                Globals.Log.Error(qe.Details);
            }
            catch (SmsException se)
            {
                Globals.Log.Error(se.Details);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        // Escapes a value for use inside a single-quoted WQL string literal
        private static string EscapeWql(string value)
        {
            // Null passes through unchanged. All callers in this class pass already-trimmed or raw
            // strings, and a null ID would fail earlier at ToUpper.
            if (value == null)
            {
                return value;
            }

            // Backslashes are doubled before quotes are escaped, so the backslash added before a
            // quote is not doubled again. For example, a'b becomes a\'b and a\b becomes a\\b.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
