using System.Reflection;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.model.api.datacontext
{
    /// <summary>
    /// Calls a subscriber back: the named method of the target object, with no arguments. The
    /// program hands it in with a page's or side panel's data context.
    /// </summary>
    public class CallbackExecutor
    {
        public virtual void Invoke(object target, string method, Author author)
        {
            target.GetType().InvokeMember(method, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, null);
        }
    }
}
