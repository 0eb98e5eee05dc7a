/*
 * Adds permission rows for every combination of role, resource and action in a policy element. It
 * uses the same triple loop as the delete path but calls the insert procedure. Entry and exit
 * tracing surround the work, and failures are traced and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    class InsertPermissionForResourceAndOperationPolicyStorage : PolicyStorageBase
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
                // All four parameters are NVarChar, so roleId and actionId are sent exactly as the
                // text found in the dictionaries.
                SqlParameter sprRole = new SqlParameter("ROLE_ID", SqlDbType.NVarChar);
                SqlParameter sprAction = new SqlParameter("ACTION_ID", SqlDbType.NVarChar);

                // Role is the outermost loop: with one role, two resources and three actions, six
                // calls go out, and the role value stays unchanged across all of them.
                foreach (Dictionary<string, string> subject in subjects)
                {
                    sprRole.Value = subject["roleId"];

                    foreach (Dictionary<string, string> resource in resources)
                    {
                        sprRoot.Value = resource["resourceRoot"];
                        sprExt.Value = resource["resourceExtension"];

                        foreach (Dictionary<string, string> action in actions)
                        {
                            sprAction.Value = action["actionId"];

                            // Each triple is a separate call made in loop order, and this method
                            // opens no transaction around the loop.
                            db.ExecuteNonQuery("AUTHZ_INS_POLICY",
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
