/*
 * Maps three status bytes of a received byte frame to image paths for twelve indicators, and can
 * reset them all to a neutral path. SetUndefined puts every indicator in the neutral state, and
 * LoadFromAJ15 later overwrites all twelve from the frame.
 */
namespace FenroTec.Documents
{
    public class AjustageDoc
    {
        /// <summary>
        /// Index 0 is used when a flag bit is clear and index 1 when it is set. Masking with 0x01
        /// keeps every lookup within these two entries.
        /// </summary>
        static readonly string[] BoolToColors = { "/Resources/vert.png", "/Resources/rouge.png" };
        static readonly string UndefinedColor = "/Resources/gris.png";

        public string ErrV1 { get; set; }
        public string ErrV2 { get; set; }
        public string ErrV3 { get; set; }
        public string ErrV4 { get; set; }
        public string ErrI1 { get; set; }
        public string ErrI2 { get; set; }
        public string ErrI3 { get; set; }
        public string ErrI4 { get; set; }
        public string ErrF { get; set; }
        public string ErrPhi1 { get; set; }
        public string ErrPhi2 { get; set; }
        public string ErrPhi3 { get; set; }

        public void SetUndefined()
        {
            ErrV1 = UndefinedColor;
            ErrV2 = UndefinedColor;
            ErrV3 = UndefinedColor;
            ErrV4 = UndefinedColor;
            ErrI1 = UndefinedColor;
            ErrI2 = UndefinedColor;
            ErrI3 = UndefinedColor;
            ErrI4 = UndefinedColor;
            ErrF = UndefinedColor;
            ErrPhi1 = UndefinedColor;
            ErrPhi2 = UndefinedColor;
            ErrPhi3 = UndefinedColor;
        }

        /// <summary>
        /// The frame must hold at least 12 bytes, although only bytes 4 to 6 are read. A shorter
        /// frame leaves every indicator unchanged, and a null array throws.
        /// </summary>
        public void LoadFromAJ15(byte[] data)
        {
            if (data.Length >= 12)
            {
                byte flags1 = data[4];
                byte flags2 = data[5];
                byte flags3 = data[6];
                // Bits are read from the least significant upward, and only the low four bits of
                // each byte are used. For example, flags1 = 0x05 (binary 0101) sets ErrV1 and
                // ErrV3 to index 1 and ErrV2 and ErrV4 to index 0.
                ErrV1 = BoolToColors[flags1 & 0x01]; flags1 >>= 1;
                ErrV2 = BoolToColors[flags1 & 0x01]; flags1 >>= 1;
                ErrV3 = BoolToColors[flags1 & 0x01]; flags1 >>= 1;
                ErrV4 = BoolToColors[flags1 & 0x01]; 
                ErrI1 = BoolToColors[flags2 & 0x01]; flags2 >>= 1;
                ErrI2 = BoolToColors[flags2 & 0x01]; flags2 >>= 1;
                ErrI3 = BoolToColors[flags2 & 0x01]; flags2 >>= 1;
                ErrI4 = BoolToColors[flags2 & 0x01]; 
                ErrF = BoolToColors[flags3 & 0x01]; flags3 >>= 1;
                ErrPhi1 = BoolToColors[flags3 & 0x01]; flags3 >>= 1;
                ErrPhi2 = BoolToColors[flags3 & 0x01]; flags3 >>= 1;
                ErrPhi3 = BoolToColors[flags3 & 0x01]; 
            }
        }
    }
}
