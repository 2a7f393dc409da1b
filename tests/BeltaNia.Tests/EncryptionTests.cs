/*
 * Round-trips a fixed string through uEncryption with hashing on and off, and checks several
 * uStringUtils helpers on small inputs, including the empty string.
 */
using Xunit;
using Utils = uStringUtils.Units.uStringUtils;

namespace BeltaNia.Tests
{
    public class EncryptionAndStringTests
    {
        [Fact]
        public void EncryptAndDecryptAreEachOthersReverseInBothModes()
        {
            // Each mode must decrypt what it encrypts. The last assertion also requires the two
            // modes to give different ciphertexts for the same input.
            foreach (var useHashing in new[] { true, false })
            {
                var secret = uEncryption.Encrypt("$B$6==B5*2", useHashing);
                Assert.NotEqual("$B$6==B5*2", secret);
                Assert.Equal("$B$6==B5*2", uEncryption.Decrypt(secret, useHashing));
            }
            Assert.NotEqual(uEncryption.Encrypt("13-12-2026 10:00:00", true), uEncryption.Encrypt("13-12-2026 10:00:00", false));
        }

        [Fact]
        public void StringHelpers()
        {
            // suPosSubstr matches without regard to case and counts from zero: "AM" in "beam"
            // gives 2, and a missing substring gives -1.
            Assert.Equal(2, Utils.suPosSubstr("AM", "beam"));
            Assert.Equal(-1, Utils.suPosSubstr("x", "beam"));
            Assert.Equal("bea", Utils.suSameLeftText("BEAm", "beAR"));
            Assert.Equal("", Utils.suSameLeftText("", "beam"));
            Assert.Equal("Beam", Utils.upperCaseFirstLetter("beam"));
            Assert.Equal("", Utils.upperCaseFirstLetter(""));
            Assert.Equal("a b", Utils.removeDoublePreceedingAndTrailingSpaces(" a  b "));
            Assert.Equal("", Utils.removeDoublePreceedingAndTrailingSpaces(" "));
            Assert.Equal("a\"b", Utils.removeQuotesPreceedingAndTrainling("\"a\"b\""));
            Assert.Equal("", Utils.removeQuotesPreceedingAndTrainling(""));
        }
    }
}
