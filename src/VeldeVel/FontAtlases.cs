/*
 * Holds compile-time constants for font atlases: two character sets, and for each font a width,
 * height and stroke for a header atlas over the short set and a letter atlas over the long set.
 */
namespace VeldeVel
{
    // Header atlases ─ single row of digits, '/', '%', 'm' and 's'
    internal static partial class FontAtlases
    {
        /// <summary>
        /// Holds 14 characters, and since it is const its value is built into callers at compile
        /// time, so changing it needs them rebuilt.
        /// </summary>
        public const string Chars = "0123456789/%ms";

        /// <summary>
        /// Stroke is 9 for every atlas declared here.
        /// </summary>
        public const int NewRockerWidth = 779, NewRockerHeight = 71, NewRockerStroke = 9;
        public const int PirataOneWidth = 674, PirataOneHeight = 72, PirataOneStroke = 9;
        public const int UncialAntiquaWidth = 899, UncialAntiquaHeight = 78, UncialAntiquaStroke = 9;
        public const int MetamorphousWidth = 889, MetamorphousHeight = 88, MetamorphousStroke = 9;

        // Letter atlases ─ letters, digits and punctuation
        public const string Letters =
            " ABCDEFGHIJKLMNOPQRSTUVWXYZ" +
            "abcdefghijklmnopqrstuvwxyz" +
            "'-0123456789:/()+.,!%";

        /// <summary>
        /// These sizes go with the 74-character Letters string, which begins with a space; each
        /// font's letter atlas is larger in both width and height than its header atlas.
        /// </summary>
        public const int NewRockerLettersWidth = 3993, NewRockerLettersHeight = 94, NewRockerLettersStroke = 9;
        public const int PirataOneLettersWidth = 3269, PirataOneLettersHeight = 98, PirataOneLettersStroke = 9;
        public const int UncialAntiquaLettersWidth = 4056, UncialAntiquaLettersHeight = 89, UncialAntiquaLettersStroke = 9;
        public const int MetamorphousLettersWidth = 4675, MetamorphousLettersHeight = 103, MetamorphousLettersStroke = 9;

        // Skranji
        public const int SkranjiWidth = 819, SkranjiHeight = 71, SkranjiStroke = 9;
        /// <summary>
        /// Skranji follows the same pairing, with the header size on the line above.
        /// </summary>
        public const int SkranjiLettersWidth = 4184, SkranjiLettersHeight = 94, SkranjiLettersStroke = 9;
    }
}
