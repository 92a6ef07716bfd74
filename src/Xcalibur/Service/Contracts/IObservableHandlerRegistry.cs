using System;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Contracts
{
    /// <summary>
    /// The host's registry of handlers for observable events; the host hands each handler its workflow data.
    /// </summary>
    public interface IObservableHandlerRegistry
    {
        /// <summary>
        /// Registers a handler for the events of an observable.
        /// </summary>
        void Register(string name, IObservable<EventArgs> events, Action<EventArgs, IWorkflowControllerData> handler);
    }
}
