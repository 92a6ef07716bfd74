/*
 * Maps the service's RecipientType values to the PeerType values the acquisition client sends to;
 * RaiseEvent uses it for event and response messages.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BrimerelFisher.Foundation.Acquisition;

namespace Brimerel.Xcalibur.Service.Module.ViExtension
{
    using Brimerel.Xcalibur.Service.Contracts.Constants;

    public static class RecipientTypeExtension
    {
        [ExcludeFromCodeCoverage]
        public static List<PeerType> ConvertTo(this List<RecipientType> recipients)
        {
            var targetRecipients = new List<PeerType>();

            // A null or empty list yields an empty list rather than null.
            if (recipients != null && recipients.Count > 0)
            {
                // Order and duplicates are kept, and each value maps to exactly one PeerType; a
                // value not listed in the switch adds nothing. Example: [TNGMassSpec, TNGDetector]
                // becomes [MsDevice, DetectorDevice], and [TngAll] becomes [All].
                foreach (var recipient in recipients)
                {
                    switch (recipient)
                    {
                        case RecipientType.TNGMassSpec:
                            targetRecipients.Add(PeerType.MsDevice);
                            break;
                        case RecipientType.TNGLiquidChrmatography:
                            targetRecipients.Add(PeerType.LcDevice);
                            break;

                        case RecipientType.TNGGasChrmatography:
                            targetRecipients.Add(PeerType.GcDevice);
                            break;

                        case RecipientType.TNGAutoSampler:
                            targetRecipients.Add(PeerType.AsDevice);
                            break;

                        case RecipientType.TNGDetector:
                            targetRecipients.Add(PeerType.DetectorDevice);
                            break;

                        case RecipientType.TNGOtherDevice:
                            targetRecipients.Add(PeerType.OtherDevice);
                            break;

                        case RecipientType.TNGAllDevices:
                            targetRecipients.Add(PeerType.AllDevices);
                            break;

                        case RecipientType.TngApplications:
                            targetRecipients.Add(PeerType.Applications);
                            break;

                        case RecipientType.TngAll:
                            targetRecipients.Add(PeerType.All);
                            break;
                    }
                }
            }

            return targetRecipients;
        }
    }
}
