/*
 * Keeps the user's chosen language as a user-scoped setting, defaulting to "ja", and converts it
 * to and from the numeric codes in Constants.Language. StoreLocale writes and saves a code.
 * SetLocale applies the stored value to the calling thread's cultures. GetLocalePath reads that
 * thread's culture, so it reflects the stored choice only after SetLocale has run on the same
 * thread.
 */
using System.Configuration;
using System.Threading;
using System.Globalization;

namespace PM1406ScreeningLevel
{
    internal sealed class ProgramSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// 言語
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("ja")]
        public string Language
        {
            get
            {
                return (string)this["Language"];
            }
            set
            {
                this["Language"] = value;
            }
        }

        /// <summary>
        /// ロケール設定
        /// </summary>
        public static void SetLocale()
        {
            ProgramSettings setting = new ProgramSettings();

            // ロケール設定
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(setting.Language);
            // Both cultures are set so that resource lookup and date or number formatting follow
            // the same language; only the current thread is changed.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(setting.Language);
        }

        /// <summary>
        /// ロケール設定
        /// </summary>
        /// <param name="nLocale">言語コード 1:日本語 それ以外:英語</param>
        public static void StoreLocale(int nLocale)
        {
            ProgramSettings setting = new ProgramSettings();

            // Any code other than JAPAN, including unknown values, is stored as "en".
            switch (nLocale)
            {
                case (int)Constants.Language.JAPAN:
                    setting.Language = "ja";
                    break;
                default:
                    setting.Language = "en";
                    break;
            }

            setting.Save();
        }

        /// <summary>
        /// ロケールを返します
        /// </summary>
        /// <returns>ロケール</returns>
        public static int GetLocale()
        {

            string szLocale;
            int nLocale;
            ProgramSettings setting = new ProgramSettings();

            szLocale = setting.Language;

            // Any stored value other than exactly "ja" maps to ENGLISH.
            if (szLocale == "ja")
            {
                nLocale = (int)Constants.Language.JAPAN;
            }
            else
            {
                nLocale = (int)Constants.Language.ENGLISH;
            }

            return nLocale;
        }

        /// <summary>
        /// リソースパスを返します
        /// </summary>
        /// <returns>リソースパス</returns>
        public static string GetLocalePath()
        {
            return Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
        }
    }
}
