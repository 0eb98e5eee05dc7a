using System;
using System.ServiceModel;
using System.Xml.Serialization;

using Lagash.Xacml.Core.Policy;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    /// <summary>
    /// Messages use XmlSerializer rather than the data contract serializer, so the policy document
    /// types serialize through their XML serialization attributes.
    /// </summary>
    [XmlSerializerFormat]
    [ServiceContract(
        Namespace = "urn:minotia.ro:security:authorization:authorizationsubscriber"
    )]
    public interface IAuthorizationSubscriber
    {
        #region Policy Store methods
        /// <summary>
        /// Two-way operation with a wildcard reply action, so the caller waits for the handler to
        /// finish before the call returns. Mono's WCF reads [XmlSerializerFormat] on the operation
        /// only, so it stands here as well as on the contract.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            IsOneWay = false,
            Action = "urn:minotia.ro:security:authorization:authorizationsubscriber:Notification",
            ReplyAction = "*"
        )]
        void Notification(PolicyDocumentReadWrite policyDocumentReadWrite);
        #endregion
    }
}
