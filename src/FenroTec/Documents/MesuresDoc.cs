/*
 * Parses a fixed-column measurement text frame into raw values, then scales them by transformer
 * ratios taken from a ConfigDoc. It also applies per-phase sign inversion and derives angles,
 * power factors, ratios, totals and maxima. LoadFromA01 must run first, because the formatting
 * methods only read the properties it sets. FormatToDisplay builds a column-aligned four-line
 * block, FormatAverageToDisplay builds a shorter summary, and both format magnitudes through
 * FormatHighValue.
 */
using System;
using System.Globalization;
using System.Text;

namespace FenroTec.Documents
{
    public class MesuresDoc
    {
        public double V1 { get; set; }
        public double V2 { get; set; }
        public double V3 { get; set; }
        public double V4 { get; set; }
        public double F { get; set; }
        public double I1 { get; set; }
        public double I2 { get; set; }
        public double I3 { get; set; }
        public double I4 { get; set; }
        public double In { get; set; }
        public double U12 { get; set; }
        public double U23 { get; set; }
        public double U31 { get; set; }
        public double CosV1I1 { get; set; }
        public double CosV2I2 { get; set; }
        public double CosV3I3 { get; set; }
        public double SinV1I1 { get; set; }
        public double SinV2I2 { get; set; }
        public double SinV3I3 { get; set; }
        public double CosV1V2 { get; set; }
        public double CosV2V3 { get; set; }
        public double CosV3V1 { get; set; }
        public double SinV1V2 { get; set; }
        public double SinV2V3 { get; set; }
        public double SinV3V1 { get; set; }
        public double P1 { get; set; }
        public double P2 { get; set; }
        public double P3 { get; set; }
        public double Q1 { get; set; }
        public double Q2 { get; set; }
        public double Q3 { get; set; }
        public double S1 { get; set; }
        public double S2 { get; set; }
        public double S3 { get; set; }

        /// <summary>
        /// The properties from here on are not read from the frame; LoadFromA01 computes them from
        /// the parsed values.
        /// </summary>
        public double Phi1 { get; set; }
        public double Phi2 { get; set; }
        public double Phi3 { get; set; }
        public double V1V2 { get; set; }
        public double V2V3 { get; set; }
        public double V3V1 { get; set; }
        public double PF1 { get; set; }
        public double PF2 { get; set; }
        public double PF3 { get; set; }
        public double Tg1 { get; set; }
        public double Tg2 { get; set; }
        public double Tg3 { get; set; }
        public double VMax { get; set; }
        public double IMax { get; set; }
        public double PT { get; set; }
        public double QT { get; set; }
        public double ST { get; set; }



        /// <summary>
        /// Needs at least 238 characters, otherwise nothing changes; the last field read ends at
        /// column 230. currentInvert must hold at least three elements. TryParse never throws here,
        /// and a field that fails to parse becomes 0.
        /// </summary>
        public void LoadFromA01(string data, ConfigDoc conf, int[] currentInvert)
        {
            if (data.Length >= 238)
            {
                double tmp;
                // Fields are 5 characters wide on a 6-column stride (V1 at 4 to 8, V2 at 10 to 14,
                // and so on). The invariant culture makes '.' the decimal point whatever the
                // machine's locale.
                double.TryParse(data.Substring(4, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                V1 = tmp;
                double.TryParse(data.Substring(10, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                V2 = tmp;
                double.TryParse(data.Substring(16, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                V3 = tmp;
                double.TryParse(data.Substring(22, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                V4 = tmp;
                double.TryParse(data.Substring(28, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                F = tmp;
                double.TryParse(data.Substring(34, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                I1 = tmp;
                double.TryParse(data.Substring(40, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                I2 = tmp;
                double.TryParse(data.Substring(46, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                I3 = tmp;
                double.TryParse(data.Substring(52, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                I4 = tmp;
                double.TryParse(data.Substring(58, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                In = tmp;
                double.TryParse(data.Substring(64, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                U12 = tmp;
                double.TryParse(data.Substring(70, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                U23 = tmp;
                double.TryParse(data.Substring(76, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                U31 = tmp;
                // The cosine and sine fields are 7 characters wide on an 8-column stride, running
                // from column 82 to column 176.
                double.TryParse(data.Substring(82, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                CosV1I1 = tmp;
                double.TryParse(data.Substring(90, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                CosV2I2 = tmp;
                double.TryParse(data.Substring(98, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                CosV3I3 = tmp;
                double.TryParse(data.Substring(106, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                SinV1I1 = tmp;
                double.TryParse(data.Substring(114, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                SinV2I2 = tmp;
                double.TryParse(data.Substring(122, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                SinV3I3 = tmp;
                double.TryParse(data.Substring(130, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                CosV1V2 = tmp;
                double.TryParse(data.Substring(138, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                CosV2V3 = tmp;
                double.TryParse(data.Substring(146, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                CosV3V1 = tmp;
                double.TryParse(data.Substring(154, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                SinV1V2 = tmp;
                double.TryParse(data.Substring(162, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                SinV2V3 = tmp;
                double.TryParse(data.Substring(170, 7), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                SinV3V1 = tmp;
                // The power fields go back to 5 characters on a 6-column stride, from column 178
                // to column 234.
                double.TryParse(data.Substring(178, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                P1 = tmp;
                double.TryParse(data.Substring(184, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                P2 = tmp;
                double.TryParse(data.Substring(190, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                P3 = tmp;
                double.TryParse(data.Substring(196, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                Q1 = tmp;
                double.TryParse(data.Substring(202, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                Q2 = tmp;
                double.TryParse(data.Substring(208, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                Q3 = tmp;
                double.TryParse(data.Substring(214, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                S1 = tmp;
                double.TryParse(data.Substring(220, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                S2 = tmp;
                double.TryParse(data.Substring(226, 5), NumberStyles.Any, CultureInfo.InvariantCulture, out tmp);
                S3 = tmp;

                // coefTT is the primary/secondary voltage ratio. For example, "20000" and "100"
                // give 200. An empty or non-numeric TTSec parses as 0, which yields an infinite or
                // NaN ratio that carries into every scaled value.
                double.TryParse(conf.TTPrim, NumberStyles.Any, CultureInfo.InvariantCulture, out double ttp);
                double.TryParse(conf.TTSec, NumberStyles.Any, CultureInfo.InvariantCulture, out double tts);
                double coefTT = ttp / tts;

                double.TryParse(conf.TIPrim, NumberStyles.Any, CultureInfo.InvariantCulture, out double tip);
                // A TISec of "1" selects a divisor of 5, and any other value uses 1. For example,
                // TIPrim "400" with TISec "1" gives coefTI = 80.
                double secTI = 1;
                if (conf.TISec == "1")
                    secTI = 5;
                double coefTI = tip / secTI;

                // Atan2 of the sine/cosine pair gives the angle in radians within about ±π, and
                // the result is negated after conversion to degrees. For example, sin 0.5 and cos
                // 0.866 give 30°, so Phi1 = -30.
                Phi1 = -RadToDeg(Math.Atan2(SinV1I1, CosV1I1));
                Phi2 = -RadToDeg(Math.Atan2(SinV2I2, CosV2I2));
                Phi3 = -RadToDeg(Math.Atan2(SinV3I3, CosV3I3));

                V1V2 = -RadToDeg(Math.Atan2(SinV1V2, CosV1V2));
                V2V3 = -RadToDeg(Math.Atan2(SinV2V3, CosV2V3));
                V3V1 = -RadToDeg(Math.Atan2(SinV3V1, CosV3V1));

                // A nonzero flag flips the sign of that phase's angle, P and Q, but not S, so the
                // sign of the matching PF follows P. This happens before scaling, which is only
                // multiplication, so the order does not change the result.
                if (currentInvert[0] != 0)
                {
                    Phi1 = -Phi1;
                    P1 = -P1;
                    Q1 = -Q1;
                }
                if (currentInvert[1] != 0)
                {
                    Phi2 = -Phi2;
                    P2 = -P2;
                    Q2 = -Q2;
                }
                if (currentInvert[2] != 0)
                {
                    Phi3 = -Phi3;
                    P3 = -P3;
                    Q3 = -Q3;
                }

                // Only V1 to V3 and the line voltages are scaled; V4 keeps its raw frame value.
                V1 = V1 * coefTT;
                V2 = V2 * coefTT;
                V3 = V3 * coefTT;
                U12 = U12 * coefTT;
                U23 = U23 * coefTT;
                U31 = U31 * coefTT;

                I1 = I1 * coefTI;
                I2 = I2 * coefTI;
                I3 = I3 * coefTI;
                // I4 gets its own ratio from TIPrimI4 and TISecI4, using the same "1" means 5
                // rule, while I1 to I3 share coefTI.
                double.TryParse(conf.TIPrimI4, NumberStyles.Any, CultureInfo.InvariantCulture, out double tip4);
                double secTI4 = 1;
                if (conf.TISecI4 == "1")
                    secTI4 = 5;
                double coefTI4 = tip4 / secTI4;
                I4 = I4 * coefTI4;
                // Phase powers are scaled by the product of the two ratios. For example, coefTT
                // 200, coefTI 80 and raw P1 1.5 give 24000. The phase powers always use coefTI,
                // never coefTI4.
                P1 = P1 * coefTT * coefTI;
                P2 = P2 * coefTT * coefTI;
                P3 = P3 * coefTT * coefTI;
                S1 = S1 * coefTT * coefTI;
                S2 = S2 * coefTT * coefTI;
                S3 = S3 * coefTT * coefTI;
                Q1 = Q1 * coefTT * coefTI;
                Q2 = Q2 * coefTT * coefTI;
                Q3 = Q3 * coefTT * coefTI;


                // P, Q and S of a phase share the same factor, so these ratios equal the raw
                // ratios. A zero S or P gives infinity or NaN, because double division does not
                // throw.
                PF1 = P1 / S1;
                PF2 = P2 / S2;
                PF3 = P3 / S3;
                Tg1 = Q1 / P1;
                Tg2 = Q2 / P2;
                Tg3 = Q3 / P3;

                PT = P1 + P2 + P3;
                QT = Q1 + Q2 + Q3;
                ST = S1 + S2 + S3;

                // Only the three phases are compared, so V4 and I4 never become the maximum.
                VMax = GetMax3(V1, V2, V3);
                IMax = GetMax3(I1, I2, I3);
            }
        }

        /// <summary>
        /// Converts radians to degrees; for example, π/6 gives 30.
        /// </summary>
        public double RadToDeg(double value)
        {
            return value * 180 / Math.PI;
        }

        /// <summary>
        /// Comparisons with NaN are false, so a NaN in b or c is skipped, but a NaN in a is
        /// returned as is.
        /// </summary>
        private double GetMax3(double a, double b, double c)
        {

            double r = a;
            if (b > r)
                r = b;
            if (c > r)
                r = c;

            return r;
        }

        /// <summary>
        /// Starts from 273 spaces (seven blocks of 39) and inserts each label at a running
        /// position. The position advances by fixed steps regardless of each label's length, so a
        /// label starts a set distance after the previous one began, and the padding it pushes
        /// right supplies the gaps. Trim then removes the padding left at the end.
        /// </summary>
        public string FormatToDisplay()
        {
            StringBuilder sb = new StringBuilder();

            int firstMsgPos = 0;
            int sndMsgOffset = 16;

            sb.Append("                                       ");
            sb.Append("                                       ");
            sb.Append("                                       ");
            sb.Append("                                       ");
            sb.Append("                                       ");
            sb.Append("                                       ");
            sb.Append("                                       ");

            sb.Insert(firstMsgPos, string.Format("F = {0:00.00} Hz", F)); firstMsgPos += sndMsgOffset - 1;
            sb.Insert(firstMsgPos, "V1 = " + FormatHighValue(V1, "V")); firstMsgPos += sndMsgOffset - 2;
            sb.Insert(firstMsgPos, "I1 = " + FormatHighValue(I1, "A")); firstMsgPos += sndMsgOffset - 2;
            sb.Insert(firstMsgPos, "P1 = " + FormatHighValue(P1, "W")); firstMsgPos += sndMsgOffset - 1;
            sb.Insert(firstMsgPos, "Q1 = " + FormatHighValue(Q1, "var")); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, "S1 = " + FormatHighValue(S1, "VA")); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, string.Format("PF1 = {0:0.000}", PF1)); firstMsgPos += sndMsgOffset - 3;
            sb.Insert(firstMsgPos, string.Format("Tg1 = {0:0.000}", Tg1)); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, string.Format("Phi1 = {0:0.0} °", Phi1)); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, "U12 = " + FormatHighValue(U12, "V")); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, string.Format("V1^V2 = {0:0.0} °", V1V2)); firstMsgPos += sndMsgOffset;
            // The step of 2 matches the two characters of Environment.NewLine on Windows, so the
            // next row starts at its first column.
            sb.Insert(firstMsgPos, Environment.NewLine); firstMsgPos += 2;
            sb.Insert(firstMsgPos, string.Format("In = {0:0.000} A", In)); firstMsgPos += sndMsgOffset - 1;
            sb.Insert(firstMsgPos, "V2 = " + FormatHighValue(V2, "V")); firstMsgPos += sndMsgOffset - 2;
            sb.Insert(firstMsgPos, "I2 = " + FormatHighValue(I2, "A")); firstMsgPos += sndMsgOffset - 2;
            sb.Insert(firstMsgPos, "P2 = " + FormatHighValue(P2, "W")); firstMsgPos += sndMsgOffset - 1;
            sb.Insert(firstMsgPos, "Q2 = " + FormatHighValue(Q2, "var")); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, "S2 = " + FormatHighValue(S2, "VA")); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, string.Format("PF2 = {0:0.000}", PF2)); firstMsgPos += sndMsgOffset - 3;
            sb.Insert(firstMsgPos, string.Format("Tg2 = {0:0.000}", Tg2)); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, string.Format("Phi2 = {0:0.0} °", Phi2)); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, "U23 = " + FormatHighValue(U23, "V")); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, string.Format("V2^V3 = {0:0.0} °", V2V3)); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, Environment.NewLine); firstMsgPos += 2;
            // The third row has nothing in the first column, so the 15-column step that F or In
            // would take is skipped, and V3 lines up under V1 and V2.
            firstMsgPos += sndMsgOffset - 1;
            sb.Insert(firstMsgPos, "V3 = " + FormatHighValue(V3, "V")); firstMsgPos += sndMsgOffset - 2;
            sb.Insert(firstMsgPos, "I3 = " + FormatHighValue(I3, "A")); firstMsgPos += sndMsgOffset - 2;
            sb.Insert(firstMsgPos, "P3 = " + FormatHighValue(P3, "W")); firstMsgPos += sndMsgOffset - 1;
            sb.Insert(firstMsgPos, "Q3 = " + FormatHighValue(Q3, "var")); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, "S3 = " + FormatHighValue(S3, "VA")); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, string.Format("PF3 = {0:0.000}", PF3)); firstMsgPos += sndMsgOffset - 3;
            sb.Insert(firstMsgPos, string.Format("Tg3 = {0:0.000}", Tg3)); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, string.Format("Phi3 = {0:0.0} °", Phi3)); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, "U31 = " + FormatHighValue(U31, "V")); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, string.Format("V3^V1 = {0:0.0} °", V3V1)); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, Environment.NewLine); firstMsgPos += 2;
            // Skipping 2*16-3 = 29 columns (15 + 14) puts I4 in the same column as I1 to I3, and
            // Pt then falls under the P column at 43.
            firstMsgPos += sndMsgOffset * 2 - 3;
            sb.Insert(firstMsgPos, "I4 = " + FormatHighValue(I4, "A")); firstMsgPos += sndMsgOffset - 2;
            sb.Insert(firstMsgPos, "Pt = " + FormatHighValue(PT, "W")); firstMsgPos += sndMsgOffset - 1;
            sb.Insert(firstMsgPos, "Qt = " + FormatHighValue(QT, "var")); firstMsgPos += sndMsgOffset;
            sb.Insert(firstMsgPos, "St = " + FormatHighValue(ST, "VA"));

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Divides by 1000 at most three times, each time only while |value| is strictly above
        /// 1000, and picks k, M or G to match. For example, 1500000 becomes 1500 k and then 1.5,
        /// giving "1.5 MW". Exactly 1000 stays "1000 W", and NaN fails every test and prints
        /// unscaled. G4 keeps four significant digits and uses the current culture's decimal
        /// separator.
        /// </summary>
        public string FormatHighValue(double value, string baseUnit)
        {
            string kilo = string.Empty;

            double absValue = Math.Abs(value);

            if (absValue > 1000)
            {
                kilo = "k";
                value /= 1000;
                absValue /= 1000;
            }
            if (absValue > 1000)
            {
                kilo = "M";
                value /= 1000;
                absValue /= 1000;
            }
            if (absValue > 1000)
            {
                kilo = "G";
                value /= 1000;
                absValue /= 1000;
            }

            return string.Format("{0:G4} {1}{2}", value, kilo, baseUnit);
        }

        /// <summary>
        /// Uses the same scaling as FormatHighValue but prints at most one decimal. For example,
        /// 1234.5 W gives "1.2 kW", and 0.04 gives "0".
        /// </summary>
        public string FormatHighValuePdf(double value, string baseUnit)
        {
            string kilo = string.Empty;

            double absValue = Math.Abs(value);

            if (absValue > 1000)
            {
                kilo = "k";
                value /= 1000;
                absValue /= 1000;
            }
            if (absValue > 1000)
            {
                kilo = "M";
                value /= 1000;
                absValue /= 1000;
            }
            if (absValue > 1000)
            {
                kilo = "G";
                value /= 1000;
                absValue /= 1000;
            }

            return string.Format("{0:##0.#} {1}{2}", value, kilo, baseUnit);
        }

        /// <summary>
        /// Builds four lines, each ending in a newline (AppendLine), and the trailing newline is
        /// kept. Only voltages, currents, active powers and PT appear.
        /// </summary>
        public string FormatAverageToDisplay()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("V1 = " + FormatHighValue(V1, "V") + " / V2 = " + FormatHighValue(V2, "V") + " / V3 = " + FormatHighValue(V3, "V"));
            sb.AppendLine("I1 = " + FormatHighValue(I1, "A") + " / I2 = " + FormatHighValue(I2, "A") + " / I3 = " + FormatHighValue(I3, "A") + " / I4 = " + FormatHighValue(I4, "A"));
            sb.AppendLine("P1 = " + FormatHighValue(P1, "W") + " / P2 = " + FormatHighValue(P2, "W") + " / P3 = " + FormatHighValue(P3, "W"));            
            sb.AppendLine("PT = " + FormatHighValue(PT, "W"));


            return sb.ToString();        
        }
    }
}
