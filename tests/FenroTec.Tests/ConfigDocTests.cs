/*
 * Checks ConfigDoc's text formats: LoadFromCFG reads fields at fixed columns of a 119-character
 * reply, SaveToPRG writes the configuration in those columns counted from 32, and a PRG write
 * followed by a CFG read compares equal under IsTheSame.
 */
using FenroTec.Documents;
using Xunit;

namespace FenroTec.Tests
{
    public class ConfigDocTests
    {
        private static ConfigDoc Sample()
        {
            return new ConfigDoc
            {
                Site = "Poste Nord",
                Operateur = "Martin",
                Branchement = "1",
                TTPrim = "20000",
                TTSec = "100",
                TIPrim = "400",
                TISec = "1",
                TIPrimI4 = "50",
                TISecI4 = "2",
            };
        }

        /// <summary>
        /// A CFG reply: the serial and version, then the configuration in the columns PRG writes.
        /// </summary>
        private static string CfgFrame(string serie, ConfigDoc conf)
        {
            // SaveToPRG goes in at column 32, where LoadFromCFG starts reading the site, so each
            // of its columns lands where the reply carries that field.
            return Frames.Build("CFG", 119, (4, serie), (27, "V2.1"), (32, conf.SaveToPRG()));
        }

        [Fact]
        public void LoadFromCFG_ReadsEveryField()
        {
            string frame = Frames.Build("CFG", 119, (4, "VB-0042"), (27, "V2.1"), (32, "Poste Nord"),
                (63, "Martin"), (84, "1"), (86, "2"), (88, "000400"), (95, "110"), (99, "0400"), (104, "1"),
                (106, "0050"), (111, "2"));
            var conf = new ConfigDoc();

            // Numbers come back without leading zeros ("000400" gives "400", "0050" gives "50"),
            // and Branchement is taken from column 86, not 84.
            conf.LoadFromCFG(frame);

            Assert.Equal(119, frame.Length);
            Assert.Equal("VB-0042", conf.Serie);
            Assert.Equal("V2.1", conf.Version);
            Assert.Equal("Poste Nord", conf.Site);
            Assert.Equal("Martin", conf.Operateur);
            Assert.Equal("2", conf.Branchement);
            Assert.Equal("400", conf.TTPrim);
            Assert.Equal("110", conf.TTSec);
            Assert.Equal("400", conf.TIPrim);
            Assert.Equal("1", conf.TISec);
            Assert.Equal("50", conf.TIPrimI4);
            Assert.Equal("2", conf.TISecI4);
        }

        [Fact]
        public void LoadFromCFG_IgnoresAShortFrame()
        {
            var conf = Sample();

            // One character less makes the frame 118 long, so it is ignored: Site keeps its value
            // and Serie stays empty.
            conf.LoadFromCFG(CfgFrame("VB-0042", Sample()).Substring(0, 118));

            Assert.Equal("Poste Nord", conf.Site);
            Assert.Equal(string.Empty, conf.Serie);
        }

        [Fact]
        public void SaveToPRG_PadsAndCutsEachColumn()
        {
            var conf = Sample();
            conf.Site = "Un nom de site bien trop long pour sa colonne";

            // The 45-character site keeps its first 30 characters, then a space before Martin;
            // TTPrim 20000 is zero-padded to six digits as 020000.
            Assert.Equal("Un nom de site bien trop long  Martin               1 1 020000 100 400  1 50   2 ",
                conf.SaveToPRG());
        }

        [Fact]
        public void IsTheSame_AfterAPrgThenCfgRoundTrip_UntilAFieldChanges()
        {
            var sent = Sample();
            var read = new ConfigDoc();

            read.LoadFromCFG(CfgFrame("VB-0042", sent));

            // A match is expected even though only read has a serial and version.
            Assert.True(sent.IsTheSame(read));
            read.TIPrim = "500";
            Assert.False(sent.IsTheSame(read));
        }

        [Fact]
        public void SaveToNSE_PadsTheSerialTo22Columns()
        {
            var conf = new ConfigDoc { Serie = "VB-0042" };

            // Seven characters of serial plus 17 spaces: 24 characters in all.
            Assert.Equal("VB-0042" + new string(' ', 17), conf.SaveToNSE());
        }
    }
}
