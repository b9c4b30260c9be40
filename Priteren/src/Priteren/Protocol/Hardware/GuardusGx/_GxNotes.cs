/*
 * Holds ready-made note sequences for the signaling methods of CGxProtocol, which send each note's
 * three values in order and extend the reply timeout by the notes' play time. The arrays are
 * public, static and not read-only, so changing an element changes it for every later use.
 */
namespace Priteren.Protocol.Hardware.GuardusGx
{
    public struct _GxNotes
    {
        /// <summary>
        /// TPBeep sends this one-note sequence, passing its Length as the note count.
        /// </summary>
        public static _GX_2007_NOTES[] Beep = new _GX_2007_NOTES[] { new _GX_2007_NOTES(4000, 40, 0) };
        /// <summary>
        /// Twelve notes, made of the same four-note group three times. Each group's last note has
        /// 100 as its third argument, where the otherwise identical Bip3 group has 0.
        /// </summary>
        public static _GX_2007_NOTES[] LearningModeBeep = new _GX_2007_NOTES[] { new _GX_2007_NOTES(1935, 56, 0)
                                                            , new _GX_2007_NOTES(2615, 62, 0)
                                                            , new _GX_2007_NOTES(3150, 58, 0)
                                                            , new _GX_2007_NOTES(4300, 58, 100)
                                                            , new _GX_2007_NOTES(1935, 56, 0)
                                                            , new _GX_2007_NOTES(2615, 62, 0)
                                                            , new _GX_2007_NOTES(3150, 58, 0)
                                                            , new _GX_2007_NOTES(4300, 58, 100)
                                                            , new _GX_2007_NOTES(1935, 56, 0)
                                                            , new _GX_2007_NOTES(2615, 62, 0)
                                                            , new _GX_2007_NOTES(3150, 58, 0)
                                                            , new _GX_2007_NOTES(4300, 58, 100)
                                                            };
        public static _GX_2007_NOTES[] Bop = new _GX_2007_NOTES[] { new _GX_2007_NOTES(600, 670, 0) };
        /// <summary>
        /// Same four notes as one group of LearningModeBeep, except that the last note has 0 as its
        /// third argument.
        /// </summary>
        public static _GX_2007_NOTES[] Bip3 = new _GX_2007_NOTES[] { new _GX_2007_NOTES(1935, 56, 0)
                                                                   , new _GX_2007_NOTES(2615, 62, 0)
                                                                   , new _GX_2007_NOTES(3150, 58, 0)
                                                                   , new _GX_2007_NOTES(4300, 58, 0) };
        /// <summary>
        /// Three identical notes.
        /// </summary>
        public static _GX_2007_NOTES[] Reset = new _GX_2007_NOTES[] { new _GX_2007_NOTES(4000, 40, 115)
                                                                    , new _GX_2007_NOTES(4000, 40, 115)
                                                                    , new _GX_2007_NOTES(4000, 40, 115) };
        public static _GX_2007_NOTES[] StatusOk = new _GX_2007_NOTES[] 
                                                  {new _GX_2007_NOTES(1770, 200, 120)
                                                  , new _GX_2007_NOTES(1770, 200, 40)
                                                  , new _GX_2007_NOTES(2030, 410, 120)
                                                  , new _GX_2007_NOTES(1770, 400, 120)
                                                  , new _GX_2007_NOTES(2385, 420, 100)
                                                  , new _GX_2007_NOTES(2270, 620, 0) };
        public static _GX_2007_NOTES[] Bilu = new _GX_2007_NOTES[] { new _GX_2007_NOTES(1600, 85, 0), new _GX_2007_NOTES(1140, 90, 0) };
        /// <summary>
        /// Built from the first notes of Bop and Beep. Static initializers run in text order, so
        /// both must stay declared above this field, or indexing them here throws while the type
        /// initializes.
        /// </summary>
        public static _GX_2007_NOTES[] NotProgrammed = new _GX_2007_NOTES[] { Bop[0], Beep[0] };
    }
}
