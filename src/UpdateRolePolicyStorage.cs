/*
 * Renames roles by sending, for each subject of the policy, the roleId GUID and the new roleName
 * to AUTHZ_UPD_ROLE. It is selected for the "UpdateRole" Id and reads the same two keys as
 * AddRolePolicyStorage.
 */
using System;
using System.Collections.Generic;
using Lagash.Xacml.Core.Policy;
using System.Reflection;
using MinoTia.Tracing;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    internal class UpdateRolePolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                try
                {
                    Dictionary<string, string>[] subjects = GetSubjects(policyElement);
                    SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);

                    // One stored-procedure call per subject, in array order; the first exception
                    // stops the rest and is passed on to Notification.
                    foreach (Dictionary<string, string> subject in subjects)
                    {
                        // roleId must be a string that new Guid accepts, for example 32 hex digits
                        // with or without hyphens. Otherwise a FormatException is thrown and
                        // traced below.
                        p1.Value = new Guid(subject["roleId"]);
                        p2.Value = subject["roleName"];
                        db.ExecuteNonQuery("AUTHZ_UPD_ROLE", p1, p2);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is traced here, and the full stack is logged by
                    // Notification after the rethrow.
                    Trace.WriteLine(ex.Message);
                    throw;
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, timeEntered);
            }
        }
    }
}
