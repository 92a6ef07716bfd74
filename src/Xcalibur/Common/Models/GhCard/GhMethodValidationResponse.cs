/*
 * Groups the LC and MS modules' answers to one method validation. Each answer carries a validity
 * flag, an error id and an error text. The two answer classes have the same members but are
 * separate types.
 */
namespace Brimerel.Xcalibur.Common.Models.GhCard
{
    /// <summary>
    /// The LC and MS modules' answers to a method validation.
    /// </summary>
    public class GhMethodValidationResponse
    {
        /// <summary>
        /// Null until set, as is the MS answer below.
        /// </summary>
        public GhLcMethodValidationResponse LcMethodValidationResponse { get; set; }

        public GhMsMethodValidationResponse MsMethodValidationResponse { get; set; }
    }

    public class GhLcMethodValidationResponse
    {
        public bool IsValid { get; set; }

        public string ErrorId { get; set; }

        public string Error { get; set; }
    }

    public class GhMsMethodValidationResponse
    {
        public bool IsValid { get; set; }

        public string ErrorId { get; set; }

        public string Error { get; set; }
    }
}
