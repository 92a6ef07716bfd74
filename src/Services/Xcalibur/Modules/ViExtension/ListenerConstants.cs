namespace Brimerel.Xcalibur.Service.Module.ViExtension.Clients
{
    using System;

    /// <summary>
    /// Identifiers used when exchanging messages with the VI lambda. Changing a value changes the
    /// id on the wire, not just its name in code.
    /// </summary>
    public static class ListenerConstants
    {
        /// <summary>
        /// Represents the Subscribe IDs SubscribeMessage needs to use to send data to the VI lambda.
        /// Subscribe Ids can be any unique string, but for increased readability we will
        /// keep subscribe ids formatted this way
        /// </summary>
        public const string GhCardInsertedSubscribeId       = "GhCardInserted_SubscribeId";
        public const string GhCardFailureSubscribeId        = "GhCardFailure_SubscribeId";
        public const string GhCardOptimizedSubscribeId      = "GhCardOptimized_SubscribeId";

        /// <summary>
        /// Represents the Client Id Xcalibur assigns to all lambdas.
        /// </summary>
        public static readonly Guid XCaliburViExtClientId   = new Guid("ECBA8E5A-6381-4F88-A971-CBC49EA282E6");

    }
}
