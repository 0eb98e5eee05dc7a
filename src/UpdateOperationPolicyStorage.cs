/*
 * Updates the name of each operation in the policy's actions by sending its operationId GUID and
 * operationName to AUTHZ_UPD_ACTION. It is selected for the "UpdateOperation" Id.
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
    internal class UpdateOperationPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                try
                {
                    Dictionary<string, string>[] actions = GetActions(policyElement);
                    SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    // No IS_GROUP parameter is sent, unlike the insert, and
                    // UpdateTaskPolicyStorage calls the same command with the same two parameters.
                    SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);

                    foreach (Dictionary<string, string> action in actions)
                    {
                        // Entries are processed in array order. A bad GUID or a missing key stops
                        // the loop, and earlier updates are left in place.
                        p1.Value = new Guid(action["operationId"]);
                        p2.Value = action["operationName"];
                        db.ExecuteNonQuery("AUTHZ_UPD_ACTION", p1, p2);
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
