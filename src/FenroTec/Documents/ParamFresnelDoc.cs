/*
 * Holds display settings as three lists, of active flags, inversion flags and WPF colors, plus one
 * IsRotated flag.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace FenroTec.Documents
{
    public class ParamFresnelDoc
    {
        public IList<bool> ActiveList { get; set; }
        public IList<bool> InversionList { get; set; }
        public IList<Color> ColorList { get; set; }
        public bool IsRotated { get; set; }
    }
}
