/*
 * Links operations to one task. The first action entry holding taskId is taken as the group, and
 * each other entry is sent with it to AUTHZ_INS_ACTION_GROUP. The two passes over actions must run
 * in this order, because the second needs the task found by the first. It is selected for the
 * "AssignOperations" Id.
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
    internal class AssignOperationsPolicyStorage : PolicyStorageBase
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
                    Dictionary<string, string> task = null;

                    foreach (Dictionary<string, string> action in actions)
                    {
                        // Only the first taskId entry is used. With none, task stays null and the
                        // first call below throws, which Notification logs.
                        if (action.ContainsKey("taskId"))
                        {
                            task = action;
                            break;
                        }
                    }

                    SqlParameter p1 = new SqlParameter("GROUP_ID", SqlDbType.UniqueIdentifier);
                    SqlParameter p2 = new SqlParameter("ACTION_ID", SqlDbType.UniqueIdentifier);

                    foreach (Dictionary<string, string> action in actions)
                    {
                        // Dictionary Equals compares references, so only that same entry is
                        // skipped, and every other entry needs an operationId key. For example,
                        // [task T, op A, op B] makes two calls, (T, A) and (T, B).
                        if (!action.Equals(task))
                        {
                            p1.Value = new Guid(task["taskId"]);
                            p2.Value = new Guid(action["operationId"]);
                            db.ExecuteNonQuery("AUTHZ_INS_ACTION_GROUP", p1, p2);
                        }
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
