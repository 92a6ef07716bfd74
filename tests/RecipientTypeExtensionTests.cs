/*
 * Checks that ConvertTo turns a list of RecipientType values into their PeerType values in the
 * same order. The GHMgr entry is dropped rather than mapped, and an empty or null list gives an
 * empty result.
 */
using System.Collections.Generic;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using Brimerel.Xcalibur.Service.Module.ViExtension;
using BrimerelFisher.Foundation.Acquisition;
using Xunit;

namespace ViExtension.Tests
{
    public class RecipientTypeExtensionTests
    {
        [Fact]
        public void ConvertTo_MapsEachRecipientToItsPeer_AndTheGhManagerToNone()
        {
            var recipients = new List<RecipientType>
            {
                RecipientType.TNGMassSpec, RecipientType.TNGLiquidChrmatography, RecipientType.TNGGasChrmatography,
                RecipientType.TNGAutoSampler, RecipientType.TNGDetector, RecipientType.TNGOtherDevice,
                RecipientType.TNGAllDevices, RecipientType.TngApplications, RecipientType.TngAll, RecipientType.GHMgr
            };

            var peers = recipients.ConvertTo();

            // Ten recipients go in and nine peers are expected out, with the last input, GHMgr,
            // having no entry in the expected array.
            Assert.Equal(
                new[]
                {
                    PeerType.MsDevice, PeerType.LcDevice, PeerType.GcDevice, PeerType.AsDevice, PeerType.DetectorDevice,
                    PeerType.OtherDevice, PeerType.AllDevices, PeerType.Applications, PeerType.All
                },
                peers);
            Assert.Empty(new List<RecipientType>().ConvertTo());
            // The null list is cast so the extension method can be called on it, and the call must
            // return empty instead of throwing.
            Assert.Empty(((List<RecipientType>)null).ConvertTo());
        }
    }
}
