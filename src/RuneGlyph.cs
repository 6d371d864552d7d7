/*
 * Names 24 glyph positions as integer constants that run from 0 to 23 with no gaps or repeats.
 * Because they are plain ints and not an enum, they index arrays directly without a cast.
 */
namespace Norns
{
    // Indices into the stroke sets of ClassArt.Runes.
    public static class RuneGlyph
    {
        /// <summary>
        /// Any per-glyph table indexed by these constants needs 24 entries in this same order.
        /// </summary>
        public const int Fehu = 0;
        public const int Uruz = 1;
        public const int Thurisaz = 2;
        public const int Ansuz = 3;
        public const int Raidho = 4;
        public const int Kenaz = 5;
        public const int Gebo = 6;
        public const int Wunjo = 7;
        public const int Hagalaz = 8;
        public const int Naudiz = 9;
        public const int Isaz = 10;
        public const int Jera = 11;
        public const int Eihwaz = 12;
        public const int Perthro = 13;
        public const int Algiz = 14;
        public const int Sowilo = 15;
        public const int Tiwaz = 16;
        public const int Berkanan = 17;
        public const int Ehwaz = 18;
        public const int Mannaz = 19;
        public const int Laguz = 20;
        public const int Ingwaz = 21;
        public const int Dagaz = 22;
        public const int Othala = 23;
    }
}
