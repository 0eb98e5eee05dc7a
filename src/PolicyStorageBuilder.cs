/*
 * Maps a policy Id to the storage class that saves that kind of policy and returns a new instance
 * on each call. Notification is the caller: it passes Policy.Id here and calls SavePolicy on the
 * result. Adding a policy kind therefore means adding a subclass and a case here. Each call also
 * constructs a new DB object through the base constructor, so no storage object is reused between
 * notifications.
 */
using System;
using Lagash.Xacml.Core.Policy;
using System.Reflection;
using MinoTia.Tracing;


namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    internal class PolicyStorageBuilder
    {
        /// <summary>
        /// Matching is exact and case-sensitive because it is a string switch. An Id not listed
        /// here, including null, returns null rather than throwing.
        /// </summary>
        public static PolicyStorageBase CreatePolicyStorage(string policyId)
        {
            // The entry time is taken first so that the exit trace in finally can report it even
            // if a constructor throws.
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                // Stays null when no case matches, and that null is what is returned for unknown
                // Ids.
                PolicyStorageBase returnValue = null;
                switch (policyId)
                {
                    // Role Management
                    case "ClearAll":
                        // Each case creates a fresh object whose base constructor builds a DB. An
                        // exception there propagates out of this method to Notification's catch.
                        returnValue = new ClearAllPolicyStorage();
                        break;
                    case "AddRole":
                        returnValue = new AddRolePolicyStorage();
                        break;
                    case "DeleteRole":
                        returnValue = new DeleteRolePolicyStorage();
                        break;
                    case "UpdateRole":
                        returnValue = new UpdateRolePolicyStorage();
                        break;
                    // Task Mgt
                    case "AddTask":
                        returnValue = new AddTaskPolicyStorage();
                        break;
                    case "DeleteTask":
                        returnValue = new DeleteTaskPolicyStorage();
                        break;
                    case "UpdateTask":
                        returnValue = new UpdateTaskPolicyStorage();
                        break;
                    // Operation Mgt
                    case "AddOperation":
                        returnValue = new AddOperationPolicyStorage();
                        break;
                    case "DeleteOperation":
                        returnValue = new DeleteOperationPolicyStorage();
                        break;
                    case "UpdateOperation":
                        returnValue = new UpdateOperationPolicyStorage();
                        break;
                    case "AssignOperations":
                        returnValue = new AssignOperationsPolicyStorage();
                        break;
                    case "DeassignOperations":
                        returnValue = new DeassignOperationsPolicyStorage();
                        break;
                    // Permission Mgt
                    case "GrantPermission":
                        returnValue = new GrantPermissionPolicyStorage();
                        break;
                    case "RevokePermission":
                        returnValue = new RevokePermissionPolicyStorage();
                        break;
                    case "InsertPermissionForResourceAndOperation":
                        returnValue = new InsertPermissionForResourceAndOperationPolicyStorage();
                        break;
                    case "DeletePermissionForResourceAndOperation":
                        returnValue = new DeletePermissionForResourceAndOperationPolicyStorage();
                        break;
                    case "ClearPermissionsForResource":
                        returnValue = new ClearPermissionsForResourcePolicyStorage();
                        break;
                    // User Mgt
                    case "AssignUser":
                        returnValue = new AssignUserPolicyStorage();
                        break;
                    case "DeassignUser":
                        returnValue = new DeassignUserPolicyStorage();
                        break;
                }

                // Returning inside try still runs the finally, so the exit trace is written after
                // the result is chosen.
                return returnValue;
            }

            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, timeEntered);
            }
        }
    }
}
