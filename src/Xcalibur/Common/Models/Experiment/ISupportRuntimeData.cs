using System.Collections.Generic;

namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// An experiment item that carries data gathered while it runs.
    /// </summary>
    public interface ISupportRuntimeData
    {
        IDictionary<string, object> RuntimeData { get; }
    }
}
