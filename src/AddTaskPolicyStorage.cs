/*
 * Inserts each task from the policy's actions as an action row flagged as a group. It shares the
 * AUTHZ_INS_ACTION command with AddOperationPolicyStorage and is selected for the "AddTask" Id.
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
    internal class AddTaskPolicyStorage : PolicyStorageBase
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
                    SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);
                    SqlParameter p3 = new SqlParameter("IS_GROUP", SqlDbType.Bit);
                    // IS_GROUP true marks the row as a task, the group that AssignOperations later
                    // links operations to through its taskId.
                    p3.Value = true;

                    foreach (Dictionary<string, string> action in actions)
                    {
                        // Entries are read by taskId and taskName rather than the operation keys,
                        // and an empty actions array makes no calls.
                        p1.Value = new Guid(action["taskId"]);
                        p2.Value = action["taskName"];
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
