/*
 * Checks how AjustageDoc turns the status bytes of an AJ15 reply into one of three image paths per
 * reading, and that a frame too short to hold them changes nothing.
 */
using FenroTec.Documents;
using Xunit;

namespace FenroTec.Tests
{
    public class AjustageDocTests
    {
        private const string Ok = "/Resources/vert.png";
        private const string Error = "/Resources/rouge.png";
        private const string Undefined = "/Resources/gris.png";

        [Fact]
        public void LoadFromAJ15_MapsEachFlagBitToItsImage()
        {
            var doc = new AjustageDoc();
            var frame = new byte[14];
            // 0x05 sets bits 0 and 2 of byte 4, and the test expects errors on V1 and V3; 0x08 in
            // byte 5 flags only I4, and 0x02 in byte 6 only Phi1.
            frame[4] = 0x05;
            frame[5] = 0x08;
            frame[6] = 0x02;

            doc.LoadFromAJ15(frame);

            Assert.Equal(new[] { Error, Ok, Error, Ok }, new[] { doc.ErrV1, doc.ErrV2, doc.ErrV3, doc.ErrV4 });
            Assert.Equal(new[] { Ok, Ok, Ok, Error }, new[] { doc.ErrI1, doc.ErrI2, doc.ErrI3, doc.ErrI4 });
            Assert.Equal(new[] { Ok, Error, Ok, Ok }, new[] { doc.ErrF, doc.ErrPhi1, doc.ErrPhi2, doc.ErrPhi3 });
        }

        [Fact]
        public void LoadFromAJ15_IgnoresAShortFrame()
        {
            var doc = new AjustageDoc();
            // Every reading starts on the Undefined image, so any write by the 11-byte frame would
            // show.
            doc.SetUndefined();

            doc.LoadFromAJ15(new byte[11]);

            Assert.Equal(Undefined, doc.ErrV1);
            Assert.Equal(Undefined, doc.ErrPhi3);
        }
    }
}
