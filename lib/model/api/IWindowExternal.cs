namespace com.sap.nw.nwbc.model.api
{
    /// <summary>
    /// The object a page's scripts reach the shell through (window.external).
    /// </summary>
    public interface IWindowExternal
    {
    }
}
