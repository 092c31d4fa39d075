/*
 * Declares a batch's Complete event and its parameters: a request list and a parameters table that
 * can only be set.
 */
using System.Collections;

namespace Agilent.Physics.Batch
{
    public interface IBatchEvents
    {
        event CompleteEventHandler Complete;
    }

    public interface IBatchParams
    {
        ArrayList Requests { get; set; }
        Hashtable ParametersHT { set; }
    }
}
