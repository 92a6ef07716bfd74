using System;
using System.Collections.Generic;
using TNGVIExtDataContracts;

namespace Brimerel.Xcalibur.Common.Models.Detectors.Events
{
    /// <summary>
    /// Base of the events raised with detector data.
    /// </summary>
    public class DetectorDataEventArgsBase : EventArgs
    {
    }

    /// <summary>
    /// The nominal flow gradient table.
    /// </summary>
    public class NominalFlowGradientEventArgs : DetectorDataEventArgsBase
    {
        public List<FlowGradient> Points { get; set; }
    }
}
