/*
 * Turns the Steam client's UI language name into a locale string of the form language_REGION.
 * GetLocale reads the current name from SteamUtils and passes it to ConvertLanguageCode, which
 * looks it up in a fixed table.
 */
using System.Collections.Generic;
using Steamworks;

namespace SolmeNex.Platform.Steam
{
    internal class SteamLocalizationHelper
    {
        /// <summary>
        /// Returns a locale in the format of "en_US".
        /// </summary>
        public static string GetLocale() => ConvertLanguageCode(SteamUtils.GetSteamUILanguage());

        /// <summary>
        /// Language code list obtained from https://partner.steamgames.com/doc/store/localization/languages
        /// </summary>
        public static string ConvertLanguageCode(string apiLanguageCode)
        {
            // The lookup is exact and case-sensitive: "koreana" gives "ko_KR", while "Korean", an
            // empty string or any name not in the table falls back to "en_US"; a null name throws,
            // as the dictionary rejects null keys.
            return languageCodeMap.GetValueOrDefault(apiLanguageCode, "en_US");
        }
        
        /// <summary>
        /// Keys are Steam's own language names, which are not always plain language words
        /// ("schinese", "brazilian", "latam"); "latam" maps to the regional form "es_419".
        /// </summary>
        private static readonly Dictionary<string, string> languageCodeMap = new()
        {
            { "arabic", "ar_SA" },
            { "bulgarian", "bg_BG" },
            { "schinese", "zh_CN" },
            { "tchinese", "zh_TW" },
            { "czech", "cs_CZ" },
            { "danish", "da_DK" },
            { "dutch", "nl_NL" },
            { "english", "en_US" },
            { "finnish", "fi_FI" },
            { "french", "fr_FR" },
            { "german", "de_DE" },
            { "greek", "el_GR" },
            { "hungarian", "hu_HU" },
            { "indonesian", "id_ID" },
            { "italian", "it_IT" },
            { "japanese", "ja_JP" },
            { "koreana", "ko_KR" },
            { "norwegian", "no_NO" },
            { "polish", "pl_PL" },
            { "portuguese", "pt_PT" },
            { "brazilian", "pt_BR" },
            { "romanian", "ro_RO" },
            { "russian", "ru_RU" },
            { "spanish", "es_ES" },
            { "latam", "es_419" },
            { "swedish", "sv_SE" },
            { "thai", "th_TH" },
            { "turkish", "tr_TR" },
            { "ukrainian", "uk_UA" },
            { "vietnamese", "vi_VN" },
        };
    }
}
