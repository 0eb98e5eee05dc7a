/*
 * Removes all stored policies with one AUTHZ_CLEAR_ALL_POLICIES call and is selected for the
 * "ClearAll" Id. The policy element passed in is never read.
 */
using System;
using Lagash.Xacml.Core.Policy;
using System.Reflection;
using MinoTia.Tracing;
using System.Diagnostics;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    internal class ClearAllPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                try
                {
                    // No parameters are sent, so every call clears the same way whatever the
                    // document contains.
                    db.ExecuteNonQuery("AUTHZ_CLEAR_ALL_POLICIES");
                }
                catch (Exception ex)
                {
                    // The message is traced and the exception passed on, so Notification's
                    // LogError logs it.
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
