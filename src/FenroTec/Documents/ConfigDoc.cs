/*
 * Keeps one instrument configuration as strings read from a fixed-column text frame, and writes
 * parts of it back as fixed-width records. LoadFromCFG fills the fields from set offsets.
 * SaveToPRG and SaveToNSE pad or cut each field to its width. IsTheSame compares two
 * configurations through their SaveToPRG text, so Serie and Version play no part in that
 * comparison.
 */
using System.Text;
using System.Windows;

namespace FenroTec.Documents
{
    public class ConfigDoc 
    {
        public string Serie { get; set; }
        public string Version { get; set; }
        public string Site { get; set; }
        public string Operateur { get; set; }
        public string Branchement { get; set; }
        public string TTPrim { get; set; }
        public string TTSec { get; set; }
        public string TIPrim { get; set; }
        public string TISec { get; set; }
        public string TIPrimI4 { get; set; }
        public string TISecI4 { get; set; }

        /// <summary>
        /// Every field starts as an empty string, so the Save methods can pad them without meeting
        /// null.
        /// </summary>
        public ConfigDoc()
        {
            Serie = string.Empty;
            Version = string.Empty;
            Site = string.Empty;
            Operateur = string.Empty;
            Branchement = string.Empty;
            TTPrim = string.Empty;
            TTSec = string.Empty;
            TIPrim = string.Empty;
            TISec = string.Empty;
            TIPrimI4 = string.Empty;
            TISecI4 = string.Empty;

        }
        /// <summary>
        /// Needs at least 119 characters, otherwise nothing changes. int.Parse throws on a
        /// non-numeric numeric field, and fields assigned before that point keep their new values.
        /// Parsing drops leading zeros, so "000400" at column 88 becomes "400".
        /// </summary>
        public void LoadFromCFG(string data)
        {
            if (data.Length >= 119)
            {
                // Each field is followed by one skipped separator column. For example, Serie spans
                // columns 4 to 25, column 26 is skipped, and Version spans 27 to 30.
                Serie = data.Substring(4, 22).Trim();
                Version = data.Substring(27, 4);
                Site = data.Substring(32, 30).Trim();
                Operateur = data.Substring(63, 20).Trim();
                Branchement = data.Substring(86, 1);
                TTPrim = int.Parse(data.Substring(88, 6)).ToString();
                TTSec = data.Substring(95, 3);
                TIPrim = int.Parse(data.Substring(99, 4)).ToString();
                TISec = data.Substring(104, 1);
                TIPrimI4 = int.Parse(data.Substring(106, 4)).ToString();
                TISecI4 = data.Substring(111, 1);
            }
        }
        
        /// <summary>
        /// Each field is padded and then cut to an exact width with Append(string, start, count),
        /// followed by one space. The record is therefore always 81 characters long, and any text
        /// beyond a field's width is dropped.
        /// </summary>
        public string SaveToPRG()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Site.PadRight(30), 0, 30);
            sb.Append(" ");
            sb.Append(Operateur.PadRight(20), 0, 20);
            sb.Append(" ");
            sb.Append("1");
            sb.Append(" ");
            sb.Append(Branchement.PadRight(1), 0, 1);
            sb.Append(" ");
            // TTPrim is zero-filled on the left, so "400" becomes "000400", matching the six-digit
            // field that LoadFromCFG reads. TIPrim and TIPrimI4 are space-filled on the right
            // instead.
            sb.Append(TTPrim.PadLeft(6, '0'), 0, 6);
            sb.Append(" ");
            sb.Append(TTSec.PadRight(3), 0, 3);
            sb.Append(" ");
            sb.Append(TIPrim.PadRight(4), 0, 4);
            sb.Append(" ");
            sb.Append(TISec.PadRight(1), 0, 1);
            sb.Append(" ");
            sb.Append(TIPrimI4.PadRight(4), 0, 4);
            sb.Append(" ");
            sb.Append(TISecI4.PadRight(1), 0, 1);
            sb.Append(" ");

            return sb.ToString();
        }

        /// <summary>
        /// Produces 24 characters: Serie in 22 columns followed by two spaces.
        /// </summary>
        public string SaveToNSE()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Serie.PadRight(22), 0, 22);
            sb.Append("  ");

            return sb.ToString();
        }

        public void Clear()
        {
            Serie = string.Empty;
            Version = string.Empty;
            Site = string.Empty;
            Operateur = string.Empty;
            Branchement = string.Empty;
            TTPrim = string.Empty;
            TTSec = string.Empty;
            TIPrim = string.Empty;
            TISec = string.Empty;
            TIPrimI4 = string.Empty;
            TISecI4 = string.Empty;
        }

        /// <summary>
        /// Assigns each field to the other instance. The strings are immutable, so later edits to
        /// one instance do not show in the other.
        /// </summary>
        public void CopyInto(ConfigDoc other)
        {
            other.Serie = this.Serie;
            other.Version = this.Version;
            other.Site = this.Site;
            other.Operateur = this.Operateur;
            other.Branchement = this.Branchement;
            other.TTPrim = this.TTPrim;
            other.TTSec = this.TTSec;
            other.TIPrim = this.TIPrim;
            other.TISec = this.TISec;
            other.TIPrimI4 = this.TIPrimI4;
            other.TISecI4 = this.TISecI4;
        }

        /// <summary>
        /// Because only the PRG text is compared, configurations that differ only in Serie, in
        /// Version, in trailing spaces or beyond a field's width count as the same. A null other
        /// throws.
        /// </summary>
        public bool IsTheSame(ConfigDoc other)
        {
            string a = SaveToPRG();
            string b = other.SaveToPRG();
            return (a == b);
        }
    }
}
