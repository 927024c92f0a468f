/*
 * Checks that MesuresDoc.LoadFromA01 reads a 238-character A01 reply, scales voltages by the TT
 * ratio and currents by a TI ratio that depends on the secondary code, negates angle, P and Q of a
 * phase flagged as inverted, and ignores a shorter frame; also checks FormatHighValue's unit
 * prefixes.
 */
using System.Globalization;
using FenroTec.Documents;
using Xunit;

namespace FenroTec.Tests
{
    public class MesuresDocTests
    {
        /// <summary>
        /// One entry per phase, 0 meaning not inverted; { 0, 1, 0 } inverts phase 2 only.
        /// </summary>
        private static readonly int[] NoInversion = { 0, 0, 0 };

        private static ConfigDoc Ratios(string tiSec, string tiSecI4)
        {
            // TISec and TISecI4 pick the secondary: "1" gives 5 A and "2" gives 1 V, as the ratios
            // traced below show.
            return new ConfigDoc { TTPrim = "20000", TTSec = "100", TIPrim = "400", TISec = tiSec, TIPrimI4 = "50", TISecI4 = tiSecI4 };
        }

        /// <summary>
        /// A balanced load on the secondary side: 100 V and 2.5 A on each phase, the currents 30°
        /// from their voltages and the phase-to-phase angles 120° in one sense.
        /// </summary>
        private static string A01Frame()
        {
            // 0.86603 and 0.5 are cos 30° and sin 30°, -0.5 and 0.86603 are cos 120° and sin 120°;
            // P 216.5 and Q 125 give S 250, since 216.5² + 125² ≈ 250².
            return Frames.Build("A01", 238,
                (4, "100.0"), (10, "100.0"), (16, "100.0"), (22, "99.00"), (28, "50.00"),
                (34, "2.500"), (40, "2.500"), (46, "2.500"), (52, "0.500"), (58, "0.000"),
                (64, "173.2"), (70, "173.2"), (76, "173.2"),
                (82, "0.86603"), (90, "0.86603"), (98, "0.86603"), (106, "0.50000"), (114, "0.50000"), (122, "0.50000"),
                (130, "-0.5000"), (138, "-0.5000"), (146, "-0.5000"), (154, "0.86603"), (162, "0.86603"), (170, "0.86603"),
                (178, "216.5"), (184, "216.5"), (190, "216.5"), (196, "125.0"), (202, "125.0"), (208, "125.0"),
                (214, "250.0"), (220, "250.0"), (226, "250.0"));
        }

        [Fact]
        public void LoadFromA01_GivesThreeEqualPhaseToPhaseAngles_OnABalancedNetwork()
        {
            var mesures = new MesuresDoc();

            mesures.LoadFromA01(A01Frame(), Ratios("1", "1"), NoInversion);

            // The angles are expected negative: -120° between phases and -30° for Phi1.
            Assert.Equal(-120, mesures.V1V2, 1);
            Assert.Equal(mesures.V1V2, mesures.V2V3, 6);
            Assert.Equal(mesures.V1V2, mesures.V3V1, 6);
            Assert.Equal(-30, mesures.Phi1, 1);
        }

        [Fact]
        public void LoadFromA01_ScalesByTheVoltageAndCurrentRatios()
        {
            var fiveAmps = new MesuresDoc();
            var oneVolt = new MesuresDoc();

            fiveAmps.LoadFromA01(A01Frame(), Ratios("1", "2"), NoInversion);
            oneVolt.LoadFromA01(A01Frame(), Ratios("2", "1"), NoInversion);

            // 20000 / 100 = 200 for the voltages, 400 / 5 A = 80 or 400 / 1 V = 400 for the currents.
            Assert.Equal(20000, fiveAmps.V1, 6);
            Assert.Equal(34640, fiveAmps.U12, 6);
            // V4 is 99 straight from the frame, not multiplied by 200.
            Assert.Equal(99, fiveAmps.V4, 6);
            Assert.Equal(200, fiveAmps.I1, 6);
            Assert.Equal(1000, oneVolt.I1, 6);
            Assert.Equal(216.5 * 200 * 80, fiveAmps.P1, 6);
            Assert.Equal(250 * 200 * 400, oneVolt.S3, 6);
            // All three phases carry the same P, so the total is three times P1.
            Assert.Equal(3 * 216.5 * 200 * 80, fiveAmps.PT, 6);
            Assert.Equal(20000, fiveAmps.VMax, 6);
            // I4 has its own ratio: 50 / 1 V = 50, then 50 / 5 A = 10.
            Assert.Equal(25, fiveAmps.I4, 6);
            Assert.Equal(5, oneVolt.I4, 6);
        }

        [Fact]
        public void LoadFromA01_InvertedCurrent_NegatesAngleAndPowersButNotS()
        {
            var straight = new MesuresDoc();
            var inverted = new MesuresDoc();

            straight.LoadFromA01(A01Frame(), Ratios("1", "1"), NoInversion);
            inverted.LoadFromA01(A01Frame(), Ratios("1", "1"), new[] { 0, 1, 0 });

            Assert.Equal(-straight.Phi2, inverted.Phi2, 6);
            Assert.Equal(-straight.P2, inverted.P2, 6);
            Assert.Equal(-straight.Q2, inverted.Q2, 6);
            // S is not negated, and phase 1, not flagged, is untouched.
            Assert.Equal(straight.S2, inverted.S2, 6);
            Assert.Equal(straight.P1, inverted.P1, 6);
        }

        [Fact]
        public void LoadFromA01_IgnoresAShortFrame()
        {
            var mesures = new MesuresDoc { V1 = 5 };

            // 237 characters is one short of the full reply, so nothing is read and V1 keeps 5.
            mesures.LoadFromA01(A01Frame().Substring(0, 237), Ratios("1", "1"), NoInversion);

            Assert.Equal(5, mesures.V1);
        }

        [Fact]
        public void FormatHighValue_ChoosesThePrefixAbove1000()
        {
            // Sets the culture for the rest of the test thread so the decimal separator is a
            // point.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var mesures = new MesuresDoc();

            Assert.Equal("12.5 kW", mesures.FormatHighValue(12500, "W"));
            Assert.Equal("-2.5 Mvar", mesures.FormatHighValue(-2500000, "var"));
            // 1000 itself takes no prefix, so a prefix starts only above 1000; the sign does not
            // count, as -2500000 gets M.
            Assert.Equal("1000 V", mesures.FormatHighValue(1000, "V"));
        }
    }
}
