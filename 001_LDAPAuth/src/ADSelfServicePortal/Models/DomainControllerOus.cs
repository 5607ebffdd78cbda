/*
 * Models organizational units picked for a domain controller: a stored OU record with child-OU and
 * deletion flags, the parameters and node shape for a jsTree view, and a subclass that exposes the
 * same OU fields under other property names.
 */
using System;
using System.Web;

namespace ADSelfServicePortal.Models
{
    public class DomainControllerOus : StatusModel
    {
        public int Id { get; set; }
        public string OuName { get; set; }
        public string OuDistinguishName { get; set; }
        public int DcId { get; set; }
        public bool IncludeChildOus { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedOn { get; set; }
        public DateTime DateAdded { get; set; }
    }

    public class JsTreeNodeParams
    {
        public JsTreeNodeParams()
        {
            HasChildren = false;
            DisableNode = false;
        }
        public string Id { get; set; }
        public string ParentId { get; set; }
        public int DcId { get; set; }
        public string Text { get; set; }
        public bool HasChildren { get; set; }
        public string Icon { get; set; }
        public string State { get; set; }
        public bool DisableNode { get; set; }
    }

    public class JsTreeModel
    {
        public JsTreeModel()
        {
            // children is a flag, not a node list; jsTree reads true as children to load later, so
            // nodes start as leaves until it is set.
            children = false;
        }

        public string id { get; set; }
        public string text { get; set; }
        public string icon { get; set; }
        /// <summary>
        /// state and data are typed object, so whatever shape is assigned passes through unchanged.
        /// </summary>
        public object state { get; set; }
        public bool children { get; set; }
        public object data { get; set; }
    }
}

namespace ADSelfServicePortal.Models
{
    /// <summary>
    /// An OU permission under the names the sign-in check and the OU permission pages use.
    /// </summary>
    public class OUPermissionModel : DomainControllerOus
    {
        /// <summary>
        /// Each alias reads and writes a base property, so setting OUDN, DistinguishedName or
        /// OuDistingusishedName changes one value and the last write wins.
        /// </summary>
        public int DomainControllerId { get => DcId; set => DcId = value; }
        public string OuDistingusishedName { get => OuDistinguishName; set => OuDistinguishName = value; }
        public string OUDN { get => OuDistinguishName; set => OuDistinguishName = value; }
        public string DistinguishedName { get => OuDistinguishName; set => OuDistinguishName = value; }
        public bool IncludeSubOus { get => IncludeChildOus; set => IncludeChildOus = value; }
        public bool Recursive { get => IncludeChildOus; set => IncludeChildOus = value; }
    }
}
