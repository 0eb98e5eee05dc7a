/*
 * Clears stored permissions for each resource named in a policy element, calling one stored
 * procedure per resource with its root and extension, wrapped in entry and exit tracing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    class ClearPermissionsForResourcePolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(Lagash.Xacml.Core.Policy.PolicyElementReadWrite policyElement)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            try
            {
                Dictionary<string, string>[] resources;
                resources = GetResources(policyElement);

                // Both parameters are created once and re-filled for each resource, so every call
                // sends the same two parameter objects.
                SqlParameter spResourceRoot = new SqlParameter("RESOURCE_ROOT", SqlDbType.NVarChar);
                SqlParameter spResourceExtension = new SqlParameter("RESOURCE_EXTENSION", SqlDbType.NVarChar);

                foreach (Dictionary<string, string> resource in resources)
                {
                    // Both keys must be present in every resource entry, or the indexer throws
                    // before the call for that entry is made.
                    spResourceRoot.Value = resource["resourceRoot"];
                    spResourceExtension.Value = resource["resourceExtension"];

                    db.ExecuteNonQuery("AUTHZ_CLEAR_PERMISSIONS_FOR_RESOURCE",
                        spResourceRoot,
                        spResourceExtension);
                }
            }
            catch (Exception x)
            {
                // Only the message is traced; throw without an operand keeps the original stack
                // trace for the caller.
                System.Diagnostics.Trace.WriteLine(x.Message);
                throw;
            }
            finally { if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start); }
        }

    }
}
