namespace RennoVan.ActiveDirectory
{
    using System;
    using System.DirectoryServices;
    using System.Net.NetworkInformation;
    using System.Text;
    using Common;
    using Enums;

    /// <summary>
    /// Static class for Active Directory operations
    /// </summary>
    public static class AdUtils
    {
        private static readonly string _ldapdomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;

        //Handle multiple group addition condition.
        /// <summary>
        /// Method to add a computer to given AD Group(s)
        /// </summary>
        /// <param name="CompName">Computer name</param>
        /// <param name="GroupName">AD Group Name</param>
        public static void AddToADGroup(string CompName, string GroupName)
        {
            // Only computers are looked up here; each group name is resolved separately inside the
            // loop below.
            Globals.Log.Information("AddToADGroup called for Computer: " + CompName + " Groups: " + GroupName);
            //retrieve the computer DN
            string compDn = GetObjectDistinguishedName(ObjectClass.computer, ReturnType.distinguishedName, CompName, _ldapdomain);

            // A null or empty DN means the lookup found nothing or failed and already logged it,
            // so no group is touched.
            if (string.IsNullOrEmpty(compDn))
            {
                return;
            }

            // The group list is colon-separated, and empty entries are dropped; for example
            // "GroupA::GroupB:" yields two groups. A group that is not found is skipped, and the
            // loop moves on to the next.
            string[] groups = GroupName.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string group in groups)
            {
                //retrieve the Ad Group DN
                string dn = GetObjectDistinguishedName(ObjectClass.group, ReturnType.distinguishedName, group, _ldapdomain);

                //add computer to Group, if DN is valid.
                if (!string.IsNullOrEmpty(dn))
                {
                    // AddToGroup catches and logs its own errors, so a failed add for one group
                    // does not stop the remaining groups.
                    AddToGroup(compDn, dn);
                }
            }
        }
        private static void AddToGroup(string compDn, string groupDn)
        {
            compDn = compDn.Remove(0, "LDAP://".Length);

            try
            {
                using (var Dentry = new DirectoryEntry(groupDn))
                {
                    //add user/computer DN
                    Dentry.Properties["member"].Add(compDn);
                    // The change is held in the entry's property cache until this commit writes it
                    // to the directory.
                    Dentry.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                Globals.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }

        }

        /// <summary>
        /// Method to Add  given user as Managed by to given computer 
        /// </summary>
        /// <param name="CompName">Computer name</param>
        /// <param name="UsrName">User name</param>

        public static void AddToManagedBy(string CompName, string UsrName)
        {
            // Only the user name is normalised here; the computer name is passed through
            // unchanged.
            Globals.Log.Information("AddToManagedBy called for Computer: " + CompName + " User: " + UsrName);
            //remove domain prefix if any.
            if (UsrName.Contains("\\"))
            {
                // Only the text after the first backslash is kept. For "DOMAIN\name", the index is
                // 6, so Remove(0, 7) leaves "name". Names without a backslash are not trimmed.
                int index = UsrName.IndexOf('\\');

                UsrName = UsrName.Remove(0, index + 1).Trim();
            }

            AddToComputerManagedBy(CompName, UsrName);
        }

        /// <summary>
        /// Both the computer and the user are resolved before anything is written. If either is
        /// missing, managedBy is left as it was.
        /// </summary>
        private static void AddToComputerManagedBy(string CompName, string User)
        {
            try
            {
                //retrieve computer DN

                string compDn = GetObjectDistinguishedName(ObjectClass.computer, ReturnType.distinguishedName, CompName, _ldapdomain);

                if (string.IsNullOrEmpty(compDn))
                {
                    return;
                }

                string usrDn = GetObjectDistinguishedName(ObjectClass.user, ReturnType.distinguishedName, User, _ldapdomain);

                if (string.IsNullOrEmpty(usrDn))
                {
                    return;
                }

                using (var Dentry = new DirectoryEntry(compDn))
                {
                    //clean existing Managed By if any.
                    Dentry.Properties["ManagedBy"].Clear();

                    //Add new Managed By
                    Dentry.Properties["ManagedBy"].Add(usrDn.Remove(0, "LDAP://".Length));
                    Dentry.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                Globals.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Method to Clear LAPS password timestamp for the given computer 
        /// </summary>
        /// <param name="CompName">Computer name</param>

        public static void ClearLapsPasswordTimestamp(string CompName)
        {
            Globals.Log.Information("ClearLapsPasswordTimestamp called for Computer: " + CompName);
            // Only the computer name is needed; the attribute to clear is fixed inside
            // ClearLapsAttribute.
            ClearLapsAttribute(CompName);
        }

        private static void ClearLapsAttribute(string CompName)
        {
            //retrieve the computer DN
            string compDn = GetObjectDistinguishedName(ObjectClass.computer, ReturnType.distinguishedName, CompName, _ldapdomain);

            if (string.IsNullOrEmpty(compDn))
            {
                return;
            }

            try
            {

                using (var Dentry = new DirectoryEntry(compDn))
                {
                    //clear ms-Mcs-AdmPwdExpirationTime attribute
                    Dentry.Properties["ms-Mcs-AdmPwdExpirationTime"].Clear();
                    // Clearing removes every value of ms-Mcs-AdmPwdExpirationTime from the
                    // computer object in one commit. Nothing else on the object changes.
                    Dentry.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                Globals.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }

        }

        /// <summary>
        /// Method to Disable a Computer object in AD
        /// </summary>
        /// <param name="CompName">Computer name</param>

        public static void DisableComputerAccount(string CompName)
        {
            Globals.Log.Information("DisableComputerAccount called for Computer: " + CompName);
            // This catch covers errors thrown by the lookup itself; DisableComputer catches its
            // own errors.
            try
            {
                //retrieve the computer DN
                string compDn = GetObjectDistinguishedName(ObjectClass.computer, ReturnType.distinguishedName, CompName, _ldapdomain);

                if (string.IsNullOrEmpty(compDn))
                {
                    return;
                }

                DisableComputer(compDn);
            }
            catch (DirectoryServicesCOMException ex)
            {
                Globals.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        private static void DisableComputer(string compDn)
        {
            try
            {
                // The current userAccountControl is read first so that only one bit changes. The
                // cast throws if the attribute has no value, and that error is logged below.
                using (var Dentry = new DirectoryEntry(compDn))
                {
                    //read the value of userAccountControl property
                    int userAccountControl = (int)Dentry.Properties["userAccountControl"].Value;

                    //set userAccountControl property with Disable Flag (disable flag = 2)
                    Dentry.Properties["userAccountControl"].Value = userAccountControl | 0x0002;
                    // OR-ing 0x0002 keeps every other flag. For example, 4096 | 2 = 4098. A
                    // computer that is already disabled keeps the same value.
                    Dentry.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                Globals.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        //Handle multiple group removal condition.
        /// <summary>
        /// Method to remove a computer from given AD Group(s)
        /// </summary>
        /// <param name="CompName">Computer name</param>
        /// <param name="GroupName">AD Group Name</param>
        public static void RemoveFromADGroup(string CompName, string GroupName)
        {
            // Mirrors AddToADGroup, with removal in place of addition.
            Globals.Log.Information("RemoveFromADGroup called for Computer: " + CompName + " Groups: " + GroupName);
            //retrieve the computer DN
            string compDn = GetObjectDistinguishedName(ObjectClass.computer, ReturnType.distinguishedName, CompName, _ldapdomain);

            if (string.IsNullOrEmpty(compDn))
            {
                return;
            }

            // Same colon-separated format as AddToADGroup; empty entries are dropped and unknown
            // groups are skipped.
            string[] groups = GroupName.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string group in groups)
            {
                //retrieve the Ad Group DN
                string dn = GetObjectDistinguishedName(ObjectClass.group, ReturnType.distinguishedName, group, _ldapdomain);

                //remove computer from Group, if DN is valid.
                if (!string.IsNullOrEmpty(dn))
                {
                    // RemoveFromGroup logs its own failures, so the loop continues with the
                    // remaining groups.
                    RemoveFromGroup(compDn, dn);
                }
            }
        }

        private static void RemoveFromGroup(string compDn, string groupDn)
        {
            // As in AddToGroup, the member values are plain DNs, so the prefix is stripped to
            // match the stored value.
            compDn = compDn.Remove(0, "LDAP://".Length);

            try
            {
                using (var Dentry = new DirectoryEntry(groupDn))
                {
                    //remove user/computer DN
                    Dentry.Properties["member"].Remove(compDn);
                    // Only the removal from the cached member collection is committed.
                    Dentry.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                Globals.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }

        }

        /// <summary>
        /// Move Computer to Required AD OU
        /// </summary>
        /// <param name="CompName">Computer name</param>
        /// <param name="OU">OU DN</param>

        public static void MoveToOU(string CompName, string OU)
        {
            Globals.Log.Information("MoveToOU called for Computer: " + CompName + " OU: " + OU);

            // The lookup runs inside this try, so errors from it are logged here as well as inside
            // Move.
            try
            {
                //retrieve computer DN
                string compDn = GetObjectDistinguishedName(ObjectClass.computer, ReturnType.distinguishedName, CompName, _ldapdomain);

                if (string.IsNullOrEmpty(compDn))
                {
                    return;
                }

                //move to new OU
                Move(compDn, OU);
            }

            catch (DirectoryServicesCOMException ex)
            {
                Globals.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        private static void Move(string objectLocation, string newLocation)
        {
            try
            {
                //retrieve object path
                using (var eLocation = new DirectoryEntry(objectLocation))
                //retrieve new OU path
                {
                    // The OU argument is a plain DN, so the prefix is added here. The object path
                    // already carries it from the lookup.
                    using (var nLocation = new DirectoryEntry("LDAP://" + newLocation))
                    {
                        // read name from object name
                        string name = eLocation.Name;

                        //move object to new OU
                        eLocation.MoveTo(nLocation, name);
                    }
                }
            }

            catch (DirectoryServicesCOMException ex)
            {
                // Errors from binding either entry or from MoveTo end here, and the object stays
                // where it was.
                Globals.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Update given computer's AD Description
        /// </summary>
        /// <param name="CompName">Computer name</param>
        /// <param name="Description">Description</param>

        public static void SetComputerDescription(string CompName, string Description)
        {
            // Thin public wrapper; the lookup and write happen in UpdateComputerDescription.
            UpdateComputerDescription(CompName, Description);
        }

        private static void UpdateComputerDescription(string CompName, string Description)
        {
            Globals.Log.Information("Attemping update AD description for: " + CompName);
            // Only a computer account is searched, matching sAMAccountName with a trailing "$".
            string compDn = GetObjectDistinguishedName(ObjectClass.computer, ReturnType.distinguishedName, CompName, _ldapdomain);

            if (string.IsNullOrEmpty(compDn))
            {
                return;
            }

            try
            {

                using (var mEntry = new DirectoryEntry(compDn))
                {
                    //set temp description
                    mEntry.Properties["description"].Value = Description;
                    // The whole description is replaced by the given value in one commit.
                    mEntry.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                Globals.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Clear given computer's AD Description 
        /// </summary>
        /// <param name="CompName">Computer name</param>

        public static void ClearComputerDescription(string CompName)
        {
            // Thin public wrapper; the lookup and write happen in RemoveComputerDescription.
            RemoveComputerDescription(CompName);
        }

        private static void RemoveComputerDescription(string CompName)
        {
            Globals.Log.Information("Attemping to Clear AD description for: " + CompName);
            string compDn = GetObjectDistinguishedName(ObjectClass.computer, ReturnType.distinguishedName, CompName, _ldapdomain);

            if (string.IsNullOrEmpty(compDn))
            {
                return;
            }

            try
            {

                using (var mEntry = new DirectoryEntry(compDn))
                {
                    // Clear removes all values, so the computer is left with no description after
                    // the commit.
                    mEntry.Properties["description"].Clear();
                    mEntry.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                Globals.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                Globals.Log.Error(e.Message);
            }
        }

        private static string GetObjectDistinguishedName(
            ObjectClass objectCls, ReturnType returnValue, string objectName, string ldapDomain)
        {
            Globals.Log.Information("Attemping to get DN for: " + objectName);
            string strObjectDistinguishedName = string.Empty;
            // The name is escaped before it is placed in a filter, so characters such as "*" or
            // ")" match literally rather than changing the query.
            string filterValue = EscapeLdapFilterValue(objectName);
            using (var entry = new DirectoryEntry("LDAP://" + ldapDomain))
            {
                using (var mySearcher = new DirectorySearcher(entry))
                {
                    switch (objectCls)
                    {
                        case ObjectClass.user:
                            // The objectCategory=person clause limits matches to person objects
                            // among those with the user class.
                            mySearcher.Filter = "(&(ObjectClass=user)(objectCategory=person)((sAMAccountName=" + filterValue + ")))";
                            break;
                        case ObjectClass.group:
                            mySearcher.Filter = "(&(ObjectClass=group)((sAMAccountName=" + filterValue + ")))";
                            break;
                        case ObjectClass.computer:
                            // Computer account sAMAccountNames end with "$", so "PC01" is searched
                            // as "PC01$". The "$" is appended after escaping, so it is part of the
                            // literal value.
                            mySearcher.Filter = "(&(ObjectClass=computer)((sAMAccountName=" + filterValue + "$)))";
                            break;
                    }

                    // The DN is requested in the search result. The value used below is read from
                    // the entry bound to the found object.
                    mySearcher.PropertiesToLoad.Add("distinguishedName");

                    SearchResult r = null;
                    try
                    {
                        r = mySearcher.FindOne();
                    }
                    catch (DirectoryServicesCOMException ex)
                    {
                        Globals.Log.Error(ex.Message);
                    }
                    catch (Exception e)
                    {
                        Globals.Log.Error(e.Message);
                    }

                    // Reached both when nothing matched and when FindOne threw, since r stays null
                    // in both cases.
                    if (r == null)
                    {
                        Globals.Log.Information("No AD result for: " + objectName);
                        return null;
                    }

                    // GetDirectoryEntry binds to the found object. It sits outside a using block,
                    // so it is disposed explicitly below.
                    DirectoryEntry d = r.GetDirectoryEntry();
                    if (returnValue.Equals(ReturnType.distinguishedName))
                    {
                        //directory services returns CN=Something,OU=Something,... must be converted
                        strObjectDistinguishedName = "LDAP://" + d.Properties["distinguishedName"].Value;
                    }

                    if (returnValue.Equals(ReturnType.objectGUID))
                    {
                        strObjectDistinguishedName = d.Guid.ToString();
                    }

                    d.Dispose();
                }
            }
            Globals.Log.Information("Found DN for: " + objectName + ": " + strObjectDistinguishedName.Remove(0, "LDAP://".Length));
            return strObjectDistinguishedName;
        }

        /// <summary>
        /// Escape special characters of a value used in an LDAP search filter
        /// </summary>
        /// <param name="value">Filter value</param>
        private static string EscapeLdapFilterValue(string value)
        {
            // A null or empty value is returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Single pass over the input: each special character becomes a backslash followed by
            // its two-digit hex code. Because the backslash itself becomes "\5c" in the same pass,
            // nothing is escaped twice. For example, "PC(1)*" becomes "PC\281\29\2a".
            var sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    default:
                        // Every other character, including "$", "=", "&" and "|", is copied
                        // unchanged.
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
