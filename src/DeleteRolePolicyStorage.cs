/*
 * Deletes each role named by the policy's subjects through AUTHZ_DEL_ROLE, keyed only by the
 * roleId GUID. It is selected for the "DeleteRole" Id.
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
    internal class DeleteRolePolicyStorage : PolicyStorageBase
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

                    foreach (Dictionary<string, string> subject in subjects)
                    {
                        // Only roleId is read, and any roleName in the subject is ignored. A
                        // missing key throws KeyNotFoundException, which is caught below, traced
                        // and rethrown.
                        p1.Value = new Guid(subject["roleId"]);
                        db.ExecuteNonQuery("AUTHZ_DEL_ROLE", p1);
                    }
                }
                catch (Exception ex)
                {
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
