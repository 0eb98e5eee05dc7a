/*
 * Removes each user-to-role pairing found in a policy element; it mirrors the insert path with the
 * same keys and parameter types, but calls a delete procedure.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;

using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    class DeassignUserPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(Lagash.Xacml.Core.Policy.PolicyElementReadWrite policyElement)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            try
            {
                Dictionary<string, string>[] subjects;
                subjects = GetSubjects(policyElement);

                // Parameters are reused across subjects; the role parameter is typed as
                // UniqueIdentifier, so the roleId text is parsed to a Guid first, which throws if
                // it is not in GUID form.
                SqlParameter spUserId = new SqlParameter("USER_ID", SqlDbType.VarChar);
                SqlParameter spRoleId = new SqlParameter("ROLE_ID", SqlDbType.UniqueIdentifier);

                // An empty subject list makes no calls and the method ends normally.
                foreach (Dictionary<string, string> subject in subjects)
                {
                    spUserId.Value = subject["userId"];
                    spRoleId.Value = new Guid(subject["roleId"]);

                    db.ExecuteNonQuery("AUTHZ_DEL_USER_ROLE",
                        spUserId,
                        spRoleId);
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
