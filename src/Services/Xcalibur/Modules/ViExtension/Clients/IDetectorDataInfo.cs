namespace Brimerel.Xcalibur.Service.Module.ViExtension.Clients
{
    using System;
    using System.Collections.Generic;
    using Brimerel.Xcalibur.Service.Contracts.Constants;

    using TNGVIExtDataContracts;

    /// <summary>
    /// Interface for handling TNG VI Extension lambdas' related requests.
    /// </summary>
    public interface IDetectorDataInfo
    {
        /// <summary>
        /// Raises Event For Nominal Flow Gradient Table
        /// </summary>
        void RaiseNominalFlowGradientRequest(int requestTimeout);

        #region Gateshead methods

        /// <summary>
        /// Method to subscribe for ghCardLocationForMethodValidationRequestHandler
        /// </summary>
        /// <param name="ghCardLocationForMethodValidationRequestHandler">Source identifier</param>
        void SubscribeGhCardLocationForMethodValidationRequest(Action<object, DateTime> ghCardLocationForMethodValidationRequestHandler);

        /// <summary>
        /// Method to subscribe for ghCurrentCardRequestHandler
        /// </summary>
        /// <param name="ghCurrentCardRequestHandler">Source identifier</param>
        void SubscribeGhCurrentCardRequest(Action<object, DateTime> ghCurrentCardRequestHandler);

        /// <summary>
        /// Method to RaiseGhCardLocationForMethodValidationResponse
        /// </summary>
        /// <param name="dataContractToBeSent">Source parameter</param>
        /// <param name="recipients">Source parameter</param>
        void RaiseGhCardLocationForMethodValidationResponse(GHCardLocationForMethodValidationResponse dataContractToBeSent, List<RecipientType> recipients);

        /// <summary>
        /// Method to RaiseGhCurrentCardResponse
        /// </summary>
        /// <param name="dataContractToBeSent">Source parameter</param>
        /// <param name="recipients">Source parameter</param>
        void RaiseGhCurrentCardResponse(GHCurrentCardResponse dataContractToBeSent, List<RecipientType> recipients);

        #endregion
    }
}
