namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// Who writes to the data context: the shell, the page of a node, or a side panel of a node.
    /// Two authors are the same when they are of the same kind for the same node.
    /// </summary>
    public class Author
    {
        private readonly string _kind;
        private readonly string _id;

        public Author(string kind, string id)
        {
            _kind = kind;
            _id = id;
        }

        public static Author ForShell()
        {
            return new Author("shell", null);
        }

        public static Author ForCanvas(Node node)
        {
            return new Author("canvas", node?.Id);
        }

        public static Author ForSidepanel(Node node)
        {
            return new Author("sidepanel", node?.Id + "\n" + node?.Url);
        }

        public override bool Equals(object obj)
        {
            return obj is Author other && other._kind == _kind && other._id == _id;
        }

        public override int GetHashCode()
        {
            return _kind.GetHashCode() ^ (_id ?? "").GetHashCode();
        }

        public static bool operator ==(Author a, Author b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(Author a, Author b)
        {
            return !Equals(a, b);
        }

        public override string ToString()
        {
            return _kind + (_id != null ? ":" + _id : "");
        }
    }
}
