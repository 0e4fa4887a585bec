/*
 * Checks that FromEncodedString leaves a GalnoBex License empty when the encoded XML names a
 * different customer key. It also checks that the call throws, and still leaves the licence empty,
 * when the key matches but the payload does not decode.
 */
using System;
using GalnoBex.License;
using Xunit;

namespace Alravik.Tests.GalnoBex
{
    public class LicenseTests
    {
        [Fact]
        public void EncodedLicenseOfAnotherCustomerOrDamagedYieldsNoLicense()
        {
            License license = new License();
            // CustomerKey "other" differs from the expected "mine", so nothing is decoded:
            // EncodedString stays null and no modules are issued.
            license.FromEncodedString("<EncodedBioLicense><CustomerKey>other</CustomerKey><EncodedLicense>AAAA</EncodedLicense></EncodedBioLicense>", "mine");
            Assert.Null(license.EncodedString);
            Assert.False(license.IsActive);
            Assert.Empty(license.IssuedModules);

            // The customer key matches, but the licence text is not one encoded for it.
            license = new License();
            // Base64 that decodes to bytes but not to a licence must throw.
            Assert.ThrowsAny<Exception>(() => license.FromEncodedString("<EncodedBioLicense><CustomerKey>mine</CustomerKey><EncodedLicense>QUJDREVGR0hJSktMTU5PUA==</EncodedLicense></EncodedBioLicense>", "mine"));
            // After the throw the object must still be inactive, with no modules and no customer
            // name, so a failed decode leaves no partial state.
            Assert.False(license.IsActive);
            Assert.Empty(license.IssuedModules);
            Assert.True(string.IsNullOrEmpty(license.CustomerName));
        }
    }
}
