/*
 * Turns the subjects, resources and actions of a policy's target into arrays of
 * attribute-id-to-value dictionaries, one dictionary per item, for the derived storage classes.
 * Each of the three protected methods traces entry and exit through IWTrace and passes one of the
 * target's lists to the shared GetAttributes. When the policy has no Target at all, the method
 * passes null instead. A missing target and a missing list therefore both come back as an empty
 * array.
 */
using System;
using System.Collections.Generic;
using Lagash.Xacml.Core.Policy;
using System.Reflection;
using MinoTia.Tracing;


namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    internal abstract partial class PolicyStorageBase
    {
        #region Protected Methods

        /// <summary>
        /// One dictionary per subject of the policy's target, attribute id to value.
        /// </summary>
        protected Dictionary<string, string>[] GetSubjects(PolicyElementReadWrite policyElement)
        {
            // The entry time is taken first so that the exit line can report elapsed milliseconds.
            // The finally block writes the exit line even when the body throws, for example on a
            // null policyElement.
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                return GetAttributes(policyElement.Target == null ? null : policyElement.Target.Subjects);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, timeEntered);
            }
        }

        /// <summary>
        /// One dictionary per resource of the policy's target, attribute id to value.
        /// </summary>
        protected Dictionary<string, string>[] GetResources(PolicyElementReadWrite policyElement)
        {
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                return GetAttributes(policyElement.Target == null ? null : policyElement.Target.Resources);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, timeEntered);
            }
        }

        /// <summary>
        /// One dictionary per action of the policy's target, attribute id to value.
        /// </summary>
        protected Dictionary<string, string>[] GetActions(PolicyElementReadWrite policyElement)
        {
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                return GetAttributes(policyElement.Target == null ? null : policyElement.Target.Actions);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, timeEntered);
            }
        }

        #endregion

        /// <summary>
        /// A target without the list yields an empty array, so the storages' loops store nothing.
        /// </summary>
        private static Dictionary<string, string>[] GetAttributes(TargetItem[] items)
        {
            if (items == null) return new Dictionary<string, string>[0];

            // Order is kept: item i of the target becomes dictionary i.
            Dictionary<string, string>[] returnValue = new Dictionary<string, string>[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                returnValue[i] = new Dictionary<string, string>();
                // An item with no Match elements still gets an empty dictionary, so the array has
                // no null slots. A repeated AttributeId keeps the last value: matches roleId=a
                // then roleId=b leave roleId=b.
                if (items[i].Matches != null)
                    foreach (AttributeMatch match in items[i].Matches)
                        returnValue[i][match.AttributeId] = match.Value;
            }
            return returnValue;
        }
    }
}
