/*
 * Gives names to the language numbers that Program stores and prints.
 */
namespace PM1406ScreeningLevel
{
    internal static class Constants
    {
        /// <summary>
        /// 言語コード: 1 が日本語
        /// </summary>
        public enum Language
        {
            ENGLISH, JAPAN
        }
    }
}
