/*
 * Maps integer note numbers to a drum category, then derives a sort rank and a display colour from
 * that category. The ForNote helpers simply chain GetCategory into the category lookups, so any
 * integer resolves to some category, rank and colour.
 */
namespace RC600_Editor.RCDrummer.Classes {
    public static class DrumCategoryHelper {

        /// <summary>
        /// Notes 27 and 29–32 are listed as Misc, and any other unlisted value, such as 24, 28 or
        /// 89 or a negative number, also lands in Misc through the discard arm.
        /// </summary>
        public static DrumCategory GetCategory(int note) {
            return note switch
            {
                // Bass drums
                35 or 36 => DrumCategory.BassDrum,

                // Snares + rim variants
                37 or 38 or 40 => DrumCategory.Snare,

                // Clap
                39 => DrumCategory.Clap,

                // Hi-hat family
                42 or 44 or 46 => DrumCategory.HiHat,

                // Toms
                41 or 43 or 45 or 47 or 48 or 50 => DrumCategory.Tom,

                // Cymbals
                49 or 51 or 52 or 53 or 54 or 55 or 56 or 57 or 58 or 59 => DrumCategory.Cymbal,

                // Latin percussion
                60 or 61 or 62 or 63 or 64 or 65 or 66 or 67 or 68 or 69 or
                70 or 71 or 72 or 73 or 74 or 75 or 76 or 77 or 78 or 79 or
                80 or 81 or 82 or 83 or 84 or 85 or 86 or 87 or 88 => DrumCategory.Latin,

                // Metronome clicks
                25 or 26 or 33 or 34 => DrumCategory.Metronome,

                // Misc / special
                27 or 29 or 30 or 31 or 32 => DrumCategory.Misc,

                _ => DrumCategory.Misc,
            };
        }

        /// <summary>
        /// Ranks run 1 to 9 with Misc placed before Metronome, so metronome clicks sort last among
        /// known categories. 10 is returned for any DrumCategory value not named here, such as a
        /// cast integer.
        /// </summary>
        public static int GetSortOrder(DrumCategory category) {
            return category switch
            {
                DrumCategory.BassDrum => 1,
                DrumCategory.Snare => 2,
                DrumCategory.Clap => 3,
                DrumCategory.HiHat => 4,
                DrumCategory.Tom => 5,
                DrumCategory.Cymbal => 6,
                DrumCategory.Latin => 7,
                DrumCategory.Misc => 8,
                DrumCategory.Metronome => 9,
                _ => 10,
            };
        }

        /// <summary>
        /// Example: note 39 maps to Clap, which gives rank 3.
        /// </summary>
        public static int GetSortOrderForNote(int note) => GetSortOrder(GetCategory(note));

        /// <summary>
        /// Misc and the discard arm share the same slate colour, so an unknown category draws like
        /// Misc.
        /// </summary>
        public static Color GetColor(DrumCategory category) {
            return category switch
            {
                DrumCategory.BassDrum => Color.FromArgb("#E64A19"), // orange
                DrumCategory.Snare => Color.FromArgb("#F9A825"), // yellow
                DrumCategory.HiHat => Color.FromArgb("#00897B"), // teal
                DrumCategory.Tom => Color.FromArgb("#1E88E5"), // blue
                DrumCategory.Cymbal => Color.FromArgb("#8E24AA"), // violet
                DrumCategory.Clap => Color.FromArgb("#D81B60"), // pink/red
                DrumCategory.Latin => Color.FromArgb("#558B2F"), // green
                DrumCategory.Metronome => Color.FromArgb("#757575"), // grey
                DrumCategory.Misc => Color.FromArgb("#546E7A"), // slate
                _ => Color.FromArgb("#546E7A"),
            };
        }

        /// <summary>
        /// Example: note 42 maps to HiHat and comes back teal.
        /// </summary>
        public static Color GetColorForNote(int note) => GetColor(GetCategory(note));
    }
}
