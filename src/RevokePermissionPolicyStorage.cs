/*
 * Revokes permissions by action name rather than action id, for every combination of role,
 * resource and action in a policy element. The lists are read first, then three nested loops call
 * one stored procedure per triple, reusing four parameters. Tracing wraps the work, and errors are
 * traced and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    class RevokePermissionPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(Lagash.Xacml.Core.Policy.PolicyElementReadWrite policyElement)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            try
            {
                Dictionary<string, string>[] resources;
                Dictionary<string, string>[] subjects;
                Dictionary<string, string>[] actions;

                resources = GetResources(policyElement);
                subjects = GetSubjects(policyElement);
                actions = GetActions(policyElement);

                SqlParameter sprRoot = new SqlParameter("RESOURCE_ROOT", SqlDbType.NVarChar);
                SqlParameter sprExt = new SqlParameter("RESOURCE_EXTENSION", SqlDbType.NVarChar);
                SqlParameter sprRole = new SqlParameter("ROLE_ID", SqlDbType.NVarChar);
                // This parameter and the actionName key below are what set this class apart from
                // the delete-by-id path; the other three parameters are the same.
                SqlParameter sprAction = new SqlParameter("ACTION_NAME", SqlDbType.NVarChar);

                // With 1 role, 2 resources and 2 actions, four calls are made; an empty list at
                // any level skips all the calls beneath it.
                foreach (Dictionary<string, string> subject in subjects)
                {
                    sprRole.Value = subject["roleId"];

                    foreach (Dictionary<string, string> resource in resources)
                    {
                        sprRoot.Value = resource["resourceRoot"];
                        sprExt.Value = resource["resourceExtension"];

                        foreach (Dictionary<string, string> action in actions)
                        {
                            // Each action entry must carry an actionName key, or the indexer
                            // throws and the catch traces the message and rethrows.
                            sprAction.Value = action["actionName"];

                            db.ExecuteNonQuery("AUTHZ_DEL_POLICY_BY_ACTIONNAME",
                                sprRoot,
                                sprExt,
                                sprRole,
                                sprAction);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                System.Diagnostics.Trace.WriteLine(x.Message);
                throw;
            }
            finally { if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start); }
        }

    }
}
