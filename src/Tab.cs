/*
 * Holds the connection, client, user, node, title, URL and display state of one tab as mutable
 * properties. It gives value equality based on a few identifying fields. Two tabs are equal when
 * ConnectionName, Client, TabId and NodeId all match. Title, Url, SortIndex, IsPinned and the
 * other properties are ignored. The == and != operators go through Object.Equals, which handles
 * null and same-reference cases before calling the Equals override.
 */
namespace com.sap.nw.nwbc.runtime.implementation {
    using System;
    using com.sap.nw.nwbc.model.api.runtime;

    public class Tab : ITab
    {
        public string ConnectionName
        {
            get;
            set;
        }

        public string ServiceId
        {
            get;
            set;
        }

        public string Client { get; set; }

        public string User { get; set; }

        public string UserId { get; set; }

        public string NodeId { get; set; }

        public string Title
        {
            get;
            set;
        }
        public string CustomTitle
        {
            get;
            set;
        }

        public string Url
        {
            get;
            set;
        }

        public string Postbody
        {
            get;
            set;
        }

        public string IconPath
        {
            get;
            set;
        }

        public TabType Type { get; set; }

        public CanvasAppType CanvasType {
            get;set;
        }

        public bool IsPinned
        {
            get;
            set;
        }

        public int SortIndex
        {
            get;
            set;
        }

        public bool Current
        {
            get;
            set;
        }

        public string TabId
        {
            get;
            set;
        }

        public bool IsCustomTitle
        {
            get;
            set;
        }

        public bool Equals(Tab other)
        {
            // ReferenceEquals is used because == is overloaded on Tab, and using it here would
            // call back into Equals.
            if (object.ReferenceEquals(other, null)) {
                return false;
            }

            if (object.ReferenceEquals(this, other))
            {
                return true;
            }

            if (other.ConnectionName != this.ConnectionName)
            {
                return false;
            }

            if (other.Client != this.Client)
            {
                return false;
            }

            // After these three checks pass, the result depends only on NodeId, because
            // ConnectionName was already compared above.
            if (other.TabId != this.TabId)
            {
                return false;
            }

            // at least use connection name and node id to determine equality.
            return (other.ConnectionName == ConnectionName) && (other.NodeId == NodeId);
        }

        public override bool Equals(object obj)
        {
            // A non-Tab argument becomes null through the as cast and so compares unequal.
            return this.Equals(obj as Tab);
        }

        public static bool operator == (Tab left, Tab right)
        {
            // Object.Equals returns true when both sides are null and false when only one is.
            // Otherwise it calls left.Equals, so the operator never recurses.
            return Object.Equals(left, right);
        }

        public static bool operator != (Tab left, Tab right)
        {
            return !Object.Equals(left, right);
        }

        public override string ToString() {
            // Produces text such as "[conn : id] title -> Type" followed directly by the enum name
            // with no space, and then " -> IsPinned True".
            return ("["+this.ConnectionName+" : "+this.TabId+"] "+this.Title+" -> Type"+this.Type.ToString()+" -> IsPinned "+this.IsPinned);
        }
    }
}
