/*
 * Declares two int-backed enums: frame type codes numbered 0 to 9, and tab indexes numbered 0 to
 * 6.
 */
namespace FenroTec
{
    public enum SimpleFrameType : int
    {
        CFG = 0,            // Trame Configuration
        A01 = 1,            // Trame Mesures Directes
        F01 = 2,
        F02 = 3,
        F03 = 4,
        F04 = 5,
        F05 = 6,
        F06 = 7,
        AJ5 = 8,
        AJ1 = 9

    }


    /// <summary>
    /// The values are explicit, so each name keeps its number even if members are reordered.
    /// </summary>
    public enum TabsIndexes : int
    {
        Invisible = 0,
        Appareil = 1,
        Diagramme = 2,
        Graphique = 3,
        Rapport = 4,
        Contacts = 5,
        Calibration = 6,
    }
}
