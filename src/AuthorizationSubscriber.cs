/*
 * Receives policy documents, picks a storage class from the policy Id and has it write the policy
 * to the database. Notification catches every exception and logs it with LogError, so a failed
 * save never reaches the caller.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;

using Lagash.Xacml.Core;
using Lagash.Xacml.Core.Policy;

using MinoTia.Security.Authorization.DataUtil;
using MinoTia.Tracing;


namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    public class AuthorizationSubscriber : IAuthorizationSubscriber
    {
        public void Notification(PolicyDocumentReadWrite policyDocumentReadWrite)
        {
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                // An Id the builder does not know yields null, so the next line throws a
                // NullReferenceException, which the catch below logs.
                PolicyStorageBase policyStorage = PolicyStorageBuilder.CreatePolicyStorage(policyDocumentReadWrite.Policy.Id);
                policyStorage.SavePolicy(policyDocumentReadWrite.Policy);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, timeEntered);
            }
        }

        private static void LogError(Exception ex)
        {
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                // Each logged exception starts with a line of 20 '=' characters followed by the
                // local time.
                Trace.WriteLine("".PadLeft(20, '=') + " " + DateTime.Now + "\r\n");
                Trace.WriteLine(ex.GetType() + ":\r\n" + ex.Message + ":\r\n" + ex.StackTrace);

                // The recursion walks the InnerException chain from the outermost exception inward
                // and stops at the first null.
                if (ex.InnerException != null)
                    LogError(ex.InnerException);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, timeEntered);
            }
        }
    }
}
