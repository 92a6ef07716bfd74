namespace Brimerel.Xcalibur.Service.Contracts.Workflow
{
    /// <summary>
    /// The data of the host's workflow controller.
    /// </summary>
    public interface IWorkflowControllerData
    {
    }

    /// <summary>
    /// The data of a linear workflow: the injection being run.
    /// </summary>
    public interface ILinearWorkflowControllerData : IWorkflowControllerData
    {
        object CurrentInjection { get; }
    }
}
