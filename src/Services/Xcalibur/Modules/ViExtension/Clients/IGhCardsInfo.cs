namespace Brimerel.Xcalibur.Service.Module.ViExtension.Clients
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
    using Brimerel.Xcalibur.Common.Models.GhCard;

    /// <summary>
    /// Interface for handling Gateshead Card related requests.
    /// </summary>
    public interface IGhCardsInfo
    {
        /// <summary>
        /// Gets status of all Gateshead Cards inserted.
        /// </summary>
        /// <returns>Dictionary containing status of each card</returns>
        Dictionary<string, GhCardStatus> GetAllCardStatus();

        /// <summary>
        /// Gets the Gateshead card status for specific card Id
        /// </summary>
        /// <param name="cardId">The Gateshead Card Id</param>
        /// <returns>Returns Gateshead Card Status</returns>
        GhCardStatus GetCardStatus(string cardId);

        /// <summary>
        /// Gets the Gateshead Card details for specific card Id
        /// </summary>
        /// <param name="cardId">The Gateshead Card Id</param>
        /// <param name="fromCacheDirectly">Whether to return data from cache if available</param>
        /// <returns>Returns Gateshead Card Details</returns>
        GhCardDetails GetCardDetails(string cardId, bool fromCacheDirectly = false);

        /// <summary>
        /// Gets Details for all the Gateshead Cards that were inserted into the system.
        /// </summary>
        /// <returns>Dictionary containing Gateshead Card Details</returns>
        Dictionary<string, GhCardDetails> GetAllCardDetails();

        /// <summary>
        /// Returns true if atleast one Gateshead card is detected; Otherwise false
        /// </summary>
        /// <returns>Boolean value indicating if any GH Card is inserted or not</returns>
        bool IsAnyCardInserted();

        /// <summary>
        /// This method sends the arguments to VI Extension and gets a boolean
        /// response indicating whether or not optimization request processing
        /// was successful.
        /// </summary>
        /// <param name="cardId">Card Id that is selected by Xcalibur application</param>
        /// <param name="settings">Optimization settings</param>
        /// <returns>Boolean indicating success or failure.</returns>
        bool StartEmitterOptimization(string cardId, GhCardOptimizationSettings settings);

        /// <summary>
        /// Cancel current optimization request
        /// </summary>
        /// <param name="cardId">Card Id that is selected by Xcalibur application</param>
        /// <returns>true if request sent successfully; false otherwise</returns>
        bool CancelOptimization(string cardId);

        /// <summary>
        /// Gets the Gateshead configuration - this consists of the Mature Groups and mapping between the Groups and Methods
        /// </summary>
        /// <param name="fromCacheDirectly">True - if data needs to be picked from cache if available; otherwise says false</param>
        /// <returns>Gateshead Configuration response system.</returns>
        GatesheadConfigurationResponse GetGhConfiguration(bool fromCacheDirectly = false);

        /// <summary>
        /// Validate method profile of the selected method for the Mature Group GhCard
        /// Assumption:
        ///     All the GhCard methods are valid for both systems
        ///     All the UsCard methods are valid for both systems
        ///     New methods will be the subset of maturegroups file
        /// </summary>
        /// <param name="cardId">cardId</param>
        /// <param name="method">Method</param>
        /// <returns>true when the method is valid for both stock and prior systems; otherwise false</returns>
        Task<GhMethodValidationResponse> ValidateEquilibrateMethod(string cardId, string method);

        /// <summary>
        /// This method starts the equilibration for the mature groups card
        /// Checks the status of the selected card and waits for the result back from the Extension lambda.
        /// </summary>
        /// <param name="cardId">Selected card Id</param>
        /// <param name="method">Method</param>
        /// <returns>Returns Task for this method</returns>
        Task<bool> StartEquilibration(string cardId, string method);

        /// <summary>
        /// This method stops the equilibration
        /// Checks the status of the selected card and waits for the result back from the Extension lambda.
        /// </summary>
        /// <param name="cardId">Selected Card Id</param>
        /// <returns>Returns Task for this method</returns>
        Task<bool> StopEquilibration(string cardId);
    }
}
