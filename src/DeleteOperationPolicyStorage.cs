/*
 * Deletes each operation listed in the policy's actions by its operationId, with one
 * AUTHZ_DEL_ACTION call per entry. It is selected for the "DeleteOperation" Id.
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
    internal class DeleteOperationPolicyStorage : PolicyStorageBase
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

                    foreach (Dictionary<string, string> action in actions)
                    {
                        // operationId must parse as a GUID, or new Guid throws a FormatException.
                        // Calls made before that point are not undone here.
                        p1.Value = new Guid(action["operationId"]);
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
