using System;

namespace Brimerel.Xcalibur.Common.Models.GhCard.Events
{
    /// <summary>
    /// Base of the events raised for a Gateshead card.
    /// </summary>
    public class GhCardEventArgsBase : EventArgs
    {
        /// <summary>
        /// Both values are stored as given, with no check; the equilibration event below passes a
        /// null status.
        /// </summary>
        public GhCardEventArgsBase(string cardId, GhCardStatus status)
        {
            CardId = cardId;
            Status = status;
        }

        public string CardId { get; }

        public GhCardStatus Status { get; }
    }

    /// <summary>
    /// The card event types below add nothing to the base, so subscribers tell them apart only by
    /// their type.
    /// </summary>
    public class GhCardInsertedEventArgs : GhCardEventArgsBase
    {
        public GhCardInsertedEventArgs(string cardId, GhCardStatus status) : base(cardId, status)
        {
        }
    }

    public class GhCardFailureEventArgs : GhCardEventArgsBase
    {
        public GhCardFailureEventArgs(string cardId, GhCardStatus status) : base(cardId, status)
        {
        }
    }

    public class GhCardOptimizationStatusEventArgs : GhCardEventArgsBase
    {
        public GhCardOptimizationStatusEventArgs(string cardId, GhCardStatus status) : base(cardId, status)
        {
        }
    }

    public class GhCardOptimizeCompletedEventArgs : GhCardEventArgsBase
    {
        public GhCardOptimizeCompletedEventArgs(string cardId, GhCardStatus status) : base(cardId, status)
        {
        }
    }

    public class GhDeviceSourceDetectedEventArgs : GhCardEventArgsBase
    {
        public GhDeviceSourceDetectedEventArgs(string cardId, GhCardStatus status) : base(cardId, status)
        {
        }
    }

    public class GhDeviceSourceChangedEventArgs : GhCardEventArgsBase
    {
        public GhDeviceSourceChangedEventArgs(string cardId, GhCardStatus status) : base(cardId, status)
        {
        }
    }

    public enum EquilibrateRequestType
    {
        Start,
        Stop
    }

    /// <summary>
    /// The answer to a start or stop equilibration request, for the card at <paramref name="location"/>;
    /// its <see cref="GhCardEventArgsBase.CardId"/> is that card's id, as in every card event.
    /// </summary>
    public class GhEquilibrateRequestCompletedEventArgs : GhCardEventArgsBase
    {
        /// <summary>
        /// Only the exact, case-sensitive "Top" maps to the top card. Any other location, null
        /// included, is taken as the bottom card. Status is always null for this event.
        /// </summary>
        public GhEquilibrateRequestCompletedEventArgs(string location, bool isSuccess, string error, string errorId, EquilibrateRequestType requestType)
            : base(location == "Top" ? GhCardDetails.TopCardId : GhCardDetails.BottomCardId, null)
        {
            IsSuccess = isSuccess;
            Error = error;
            ErrorId = errorId;
            RequestType = requestType;
        }

        public bool IsSuccess { get; }

        public string Error { get; }

        public string ErrorId { get; }

        public EquilibrateRequestType RequestType { get; }
    }
}
