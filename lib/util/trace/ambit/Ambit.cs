namespace com.sap.nw.nwbc.util.trace.ambit
{
    /// <summary>
    /// Base of the trace categories; an ambit is known by its type alone.
    /// </summary>
    public abstract class Ambit
    {
    }
}
