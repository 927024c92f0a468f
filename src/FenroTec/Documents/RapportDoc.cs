/*
 * Holds report settings: a name, sender and receiver paths, a comment and five boolean Element
 * flags, with no logic.
 */
namespace FenroTec.Documents
{
    public class RapportDoc
    {
        public string Name { get; set; }
        public string SenderPath { get; set; }
        public string ReceiverPath { get; set; }
        public string Comment { get; set; }
        public bool ElementFresnel { get; set; }
        public bool ElementGrandeurs { get; set; }
        public bool ElementMoyenne { get; set; }
        public bool ElementManuel { get; set; }
        public bool ElementOnde { get; set; }
        
    }
}
