// Stands in for the Xcalibur service's own handler registry: subscribes each registered handler to its
// events. No workflow runs here, so the handlers get no workflow data.
using System;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace ViExtension.Example
{
    public class ObservableHandlerRegistry : IObservableHandlerRegistry
    {
        public void Register(string name, IObservable<EventArgs> events, Action<EventArgs, IWorkflowControllerData> handler)
        {
            events.Subscribe(args => handler(args, null));
        }
    }
}
