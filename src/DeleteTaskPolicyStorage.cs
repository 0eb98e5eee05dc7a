/*
 * Deletes each task in the policy's actions with AUTHZ_DEL_ACTION, the same command
 * DeleteOperationPolicyStorage uses, since tasks and operations are both inserted as action rows.
 * It is selected for the "DeleteTask" Id.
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
    internal class DeleteTaskPolicyStorage : PolicyStorageBase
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

                    // Rows deleted before a failure stay deleted; the exception is passed on to
                    // Notification.
                    foreach (Dictionary<string, string> action in actions)
                    {
                        // The id comes from taskId, so entries must hold that key rather than
                        // operationId, and it must be a GUID string.
                        p1.Value = new Guid(action["taskId"]);
                        db.ExecuteNonQuery("AUTHZ_DEL_ACTION", p1);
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
