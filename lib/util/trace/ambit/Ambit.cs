namespace com.sap.nw.nwbc.util.trace.ambit
{
    /// <summary>
    /// Base of the trace categories; an ambit is known by its type alone.
    /// </summary>
    public abstract class Ambit
    {
    }

    /// <summary>
    /// Ambit for detailed traces of frequent calls.
    /// </summary>
    public class Verbose : Ambit
    {
    }
}
