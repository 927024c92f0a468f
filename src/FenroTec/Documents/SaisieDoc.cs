/*
 * Holds five double values, I1 to I3, Soutirage and Injection, with no behaviour.
 */
namespace FenroTec.Documents
{
    public class SaisieDoc
    {
        public double I1 { get; set; }
        public double I2 { get; set; }
        public double I3 { get; set; }

        public double Soutirage { get; set; }
        public double Injection { get; set; }
    }
}
