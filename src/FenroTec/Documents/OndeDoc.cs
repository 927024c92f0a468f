/*
 * Holds one waveform's sample list plus short-typed Offet, Max, Min and Saturation values, with no
 * logic.
 */
using System.Collections.Generic;

namespace FenroTec.Documents
{
    public class OndeDoc
    {
        public IList<double> Samples { get; set; }
        public short Offet { get; set; }
        public short Max { get; set; }
        public short Min { get; set; }
        public short Saturation { get; set; }
    }
}
