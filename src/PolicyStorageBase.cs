/*
 * Common base of the storage classes. Each instance creates its own DB object in the constructor,
 * and subclasses override SavePolicy to write one policy through it.
 */
using System;
using MinoTia.Security.Authorization.DataUtil;
using Lagash.Xacml.Core.Policy;
using System.Reflection;
using MinoTia.Tracing;


namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    internal abstract partial class PolicyStorageBase
    {
        /// <summary>
        /// Set once in the constructor and used by each SavePolicy override for its database calls.
        /// </summary>
        protected DB db = null;

        public PolicyStorageBase()
        {
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                db = new DB();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, timeEntered);
            }
        }

        #region Public Methods & Properties

        public abstract void SavePolicy(PolicyElementReadWrite policyElement);

        #endregion
    }
}
