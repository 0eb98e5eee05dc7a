/*
 * Removes links between one task and operations, the reverse of AssignOperationsPolicyStorage. It
 * finds the task entry among the policy's actions, then calls AUTHZ_DEL_ACTION_GROUP for each
 * other entry with the task's id and that entry's operationId. It is selected for the
 * "DeassignOperations" Id.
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
    internal class DeassignOperationsPolicyStorage : PolicyStorageBase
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

                    // The first action with "taskId" is the group. With no such action, the loop
                    // below fails on task["taskId"] and the error is passed on to Notification.
                    foreach (Dictionary<string, string> action in actions)
                    {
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
                        // Equals compares references here, so the task dictionary itself is
                        // skipped. Any other entry, even one with taskId, must carry operationId
                        // or a KeyNotFoundException is thrown.
                        if (!action.Equals(task))
                        {
                            // For [task T, op A, op B] the calls are (T, A) and then (T, B). A
                            // failure on B leaves (T, A) already deleted.
                            p1.Value = new Guid(task["taskId"]);
                            p2.Value = new Guid(action["operationId"]);
                            db.ExecuteNonQuery("AUTHZ_DEL_ACTION_GROUP", p1, p2);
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
