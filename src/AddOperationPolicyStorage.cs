/*
 * Inserts each operation listed in the policy's actions as a non-group action row, with one
 * AUTHZ_INS_ACTION call per entry. PolicyStorageBuilder picks it for the "AddOperation" Id, and
 * Notification calls SavePolicy once per document.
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
    internal class AddOperationPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
            // The entry time is kept so that the exit trace in finally can be written with it
            // whether the body returns or throws.
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                try
                {
                    Dictionary<string, string>[] actions = GetActions(policyElement);
                    SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);
                    SqlParameter p3 = new SqlParameter("IS_GROUP", SqlDbType.Bit);
                    // IS_GROUP is false for every row here, while AddTaskPolicyStorage sends the
                    // same command with true.
                    p3.Value = false;

                    foreach (Dictionary<string, string> action in actions)
                    {
                        // Each entry must hold operationId as a GUID string and operationName. A
                        // missing key or a bad GUID throws, and rows already inserted stay.
                        p1.Value = new Guid(action["operationId"]);
                        p2.Value = action["operationName"];
                        db.ExecuteNonQuery("AUTHZ_INS_ACTION", p1, p2, p3);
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
