/*
 * Inserts a role for each subject of the policy, passing its roleId as a GUID and its roleName to
 * AUTHZ_INS_ROLE. PolicyStorageBuilder selects it for the "AddRole" Id.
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
    internal class AddRolePolicyStorage : PolicyStorageBase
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
                    // The parameter objects are made once and reused, and only their Value changes
                    // on each pass, so each call sees the current subject.
                    SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);

                    foreach (Dictionary<string, string> subject in subjects)
                    {
                        p1.Value = new Guid(subject["roleId"]);
                        p2.Value = subject["roleName"];
                        db.ExecuteNonQuery("AUTHZ_INS_ROLE", p1, p2);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is traced here. The bare throw keeps the stack trace, which
                    // Notification's LogError writes in full.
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
