/*
 * Grants permissions as the cross product of the policy's subjects, resources and actions, so
 * every role gets every action on every resource. It makes one AUTHZ_INS_POLICY call per
 * combination and is selected for the "GrantPermission" Id. All four values are passed as strings
 * without GUID parsing.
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
    internal class GrantPermissionPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                try
                {
                    Dictionary<string, string>[] resources = GetResources(policyElement);
                    Dictionary<string, string>[] subjects = GetSubjects(policyElement);
                    Dictionary<string, string>[] actions = GetActions(policyElement);

                    SqlParameter p1 = new SqlParameter("RESOURCE_ROOT", SqlDbType.NVarChar);
                    SqlParameter p2 = new SqlParameter("RESOURCE_EXTENSION", SqlDbType.NVarChar);
                    SqlParameter p3 = new SqlParameter("ROLE_ID", SqlDbType.NVarChar);
                    SqlParameter p4 = new SqlParameter("ACTION_ID", SqlDbType.NVarChar);

                    // The loops run role first, then resource, then action. For example, 2 roles,
                    // 3 resources and 2 actions give 2 × 3 × 2 = 12 calls, and if any of the three
                    // arrays is empty no call is made.
                    foreach (Dictionary<string, string> subject in subjects)
                    {
                        p3.Value = subject["roleId"];

                        foreach (Dictionary<string, string> resource in resources)
                        {
                            p1.Value = resource["resourceRoot"];
                            // Each resource entry must hold both resourceRoot and
                            // resourceExtension. The role value set above stays in place through
                            // all inner passes.
                            p2.Value = resource["resourceExtension"];

                            foreach (Dictionary<string, string> action in actions)
                            {
                                // Actions are read by actionId, not by the operationId or taskId
                                // keys the other storage classes use.
                                p4.Value = action["actionId"];

                                db.ExecuteNonQuery("AUTHZ_INS_POLICY", p1, p2, p3, p4);
                            }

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
