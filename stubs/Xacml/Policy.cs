// Stand-in for the XACML library's policy document types, which no package registry serves.
// It holds only what this service reads: the policy Id and the subjects, resources and actions
// of the policy's target, each a list of attribute matches. The XML serialization attributes give
// the shape that notifications carry over the wire:
// <Policy PolicyId="AddRole"><Target><Subjects><Subject><Match AttributeId="roleId">...</Match>
using System.Xml.Serialization;

namespace Lagash.Xacml.Core.Policy
{
    public class PolicyDocumentReadWrite
    {
        [XmlElement("Policy")]
        public PolicyElementReadWrite Policy { get; set; }
    }

    public class PolicyElementReadWrite
    {
        [XmlAttribute("PolicyId")]
        public string Id { get; set; }

        [XmlElement("Target")]
        public TargetElement Target { get; set; }
    }

    public class TargetElement
    {
        [XmlArray("Subjects"), XmlArrayItem("Subject")]
        public TargetItem[] Subjects { get; set; }

        [XmlArray("Resources"), XmlArrayItem("Resource")]
        public TargetItem[] Resources { get; set; }

        [XmlArray("Actions"), XmlArrayItem("Action")]
        public TargetItem[] Actions { get; set; }
    }

    /// <summary>
    /// One subject, resource or action: the attributes that identify it.
    /// </summary>
    public class TargetItem
    {
        [XmlElement("Match")]
        public AttributeMatch[] Matches { get; set; }
    }

    public class AttributeMatch
    {
        [XmlAttribute("AttributeId")]
        public string AttributeId { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
