/*
 * Fills a language combo box with a fixed list of items, each with a display name as Content and a
 * culture tag as Tag, then picks the entry that best fits the current Windows culture settings.
 * Detection runs a chain of matchers that each scan cmbLanguage.Items and set SelectedItem on the
 * first hit, stopping at the first matcher that succeeds; if none does, or anything throws,
 * English (en-US) is selected. When the user changes the selection, the handler checks the tag is
 * a .NET culture, stores it in UserSettings.PreferredLanguage, switches LocalizationManager to it
 * and fades a confirmation text in and out. The combo box is the state all of these methods share:
 * each matcher reads its Items and writes its selection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Globalization;
using Selmelia.Utilities;

namespace Selmelia.Views.TutorialPages
{
    public partial class WelcomePage : UserControl
    {
        /// <summary>
        /// The steps run in a fixed order: the controls from the XAML must exist before the list is
        /// filled, and the list must be filled before detection can match tags against it.
        /// </summary>
        public WelcomePage()
        {
            InitializeComponent();
            // Each selection set here raises the combo box's SelectionChanged event, so any
            // handler attached to that event also runs during construction.
            PopulateLanguages(cmbLanguage);
            DetectAndSelectSystemLanguage();
        }

        /// <summary>
        /// Appends items without clearing first, so calling it twice on the same combo box gives
        /// duplicate entries. Because it is static and takes the combo box as a parameter, it can
        /// fill any combo box passed in, not only this page's. Most tags are bare language codes
        /// such as "af", while a few carry a region ("de-DE", "pt-BR", "zh-CN") or a script
        /// ("mni-Mtei"); the detection methods below match against exactly these strings.
        /// </summary>
        internal static void PopulateLanguages(ComboBox cmbLanguage)
        {
            // Supported languages with their BCP-47 codes

            // English (default)
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "English", Tag = "en-US" });
            
            // Other supported languages
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Afrikaans", Tag = "af" });
            // English is added above this line so it sits at index 0, which the closing
            // SelectedIndex = 0 relies on; after it the entries run in alphabetical order by tag.
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Akan", Tag = "ak" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "አማርኛ (Amharic)", Tag = "am" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "العربية", Tag = "ar" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "অসমীয়া (Assamese)", Tag = "as" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Aymara", Tag = "ay" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Azərbaycan dili", Tag = "az" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Беларуская", Tag = "be" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Български", Tag = "bg" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "भोजपुरी (Bhojpuri)", Tag = "bho" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Bambara", Tag = "bm" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "বাংলা", Tag = "bn" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Bosanski", Tag = "bs" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Català", Tag = "ca" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Cebuano", Tag = "ceb" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "کوردیی ناوەندی (Kurdish-Sorani)", Tag = "ckb" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Corsu", Tag = "co" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Čeština", Tag = "cs" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Cymraeg", Tag = "cy" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Dansk", Tag = "da" });
            // A region-qualified tag like this one cannot be reached by an exact match on a bare
            // "de" culture name; TrySelectLanguageBySpecialCases maps "de" and several regional
            // variants onto "de-DE", and the language-only matcher catches the rest by comparing
            // the part before the first hyphen.
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Deutsch", Tag = "de-DE" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "डोगरी (Dogri)", Tag = "doi" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ދިވެހި (Dhivehi)", Tag = "dv" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Eʋegbe", Tag = "ee" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Ελληνικά", Tag = "el" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Esperanto", Tag = "eo" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Español", Tag = "es-ES" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Eesti", Tag = "et" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Euskara", Tag = "eu" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "فارسی", Tag = "fa" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Suomi", Tag = "fi" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Na Vosa Vakaviti", Tag = "fj" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Français", Tag = "fr-FR" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Frysk", Tag = "fy" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Gaeilge", Tag = "ga" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Gàidhlig", Tag = "gd" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Galego", Tag = "gl" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Guarani", Tag = "gn" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "कोंकणी (Konkani)", Tag = "gom" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ગુજરાતી", Tag = "gu" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Hausa", Tag = "ha" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ʻŌlelo Hawaiʻi", Tag = "haw" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "עברית", Tag = "he" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "हिन्दी", Tag = "hi" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Hmoob", Tag = "hmn" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Hrvatski", Tag = "hr" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Kreyòl Ayisyen", Tag = "ht" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Magyar", Tag = "hu" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Հայերեն", Tag = "hy" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Bahasa Indonesia", Tag = "id" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Igbo", Tag = "ig" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Ilocano", Tag = "ilo" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Íslenska", Tag = "is" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Italiano", Tag = "it-IT" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "日本語", Tag = "ja-JP" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Basa Jawa", Tag = "jw" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ქართული", Tag = "ka" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Қазақ тілі", Tag = "kk" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ខ្មែរ", Tag = "km" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ಕನ್ನಡ", Tag = "kn" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "한국어", Tag = "ko-KR" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Krio", Tag = "kri" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Kurdî", Tag = "ku" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Кыргызча", Tag = "ky" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Latin", Tag = "la" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Lëtzebuergesch", Tag = "lb" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Luganda", Tag = "lg" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Lingála", Tag = "ln" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ລາວ", Tag = "lo" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Lietuvių", Tag = "lt" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Mizo ṭawng", Tag = "lus" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Latviešu", Tag = "lv" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "मैथिली (Maithili)", Tag = "mai" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Malagasy", Tag = "mg" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Te Reo Māori", Tag = "mi" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Македонски", Tag = "mk" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "മലയാളം", Tag = "ml" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Монгол", Tag = "mn" });
            // This tag carries a script subtag; the language-only matcher compares only "mni", the
            // part before the first hyphen.
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "মৈতৈলোন্ (Meiteilon)", Tag = "mni-Mtei" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "मराठी", Tag = "mr" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Bahasa Melayu", Tag = "ms" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Malti", Tag = "mt" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "မြန်မာ (Myanmar)", Tag = "my" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "नेपाली", Tag = "ne" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Nederlands", Tag = "nl" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Norsk", Tag = "no" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Sesotho sa Leboa", Tag = "nso" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ChiCheŵa", Tag = "ny" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Afaan Oromoo", Tag = "om" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ଓଡ଼ିଆ (Odia)", Tag = "or" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ਪੰਜਾਬੀ", Tag = "pa" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Polski", Tag = "pl" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "پښتو", Tag = "ps" });
            // Both Portuguese entries share the prefix "pt", so a language-only match on "pt"
            // selects "pt-BR" because it comes first, while a culture named exactly "pt" is sent
            // to "pt-PT" by the special-case table.
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Português (Brasil)", Tag = "pt-BR" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Português (Portugal)", Tag = "pt-PT" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Runasimi", Tag = "qu" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Română", Tag = "ro" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Русский", Tag = "ru-RU" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Kinyarwanda", Tag = "rw" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "संस्कृतम् (Sanskrit)", Tag = "sa" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "سنڌي (Sindhi)", Tag = "sd" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "සිංහල", Tag = "si" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Slovenčina", Tag = "sk" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Slovenščina", Tag = "sl" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Samoa", Tag = "sm" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ChiShona", Tag = "sn" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Soomaali", Tag = "so" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Shqip", Tag = "sq" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Српски", Tag = "sr" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Sesotho", Tag = "st" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Sunda", Tag = "su" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Svenska", Tag = "sv" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Kiswahili", Tag = "sw" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "தமிழ்", Tag = "ta" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "తెలుగు", Tag = "te" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Тоҷикӣ", Tag = "tg" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ไทย", Tag = "th" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ትግርኛ (Tigrinya)", Tag = "ti" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Türkmen dili", Tag = "tk" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Filipino", Tag = "tl" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Lea fakatonga", Tag = "to" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Türkçe", Tag = "tr" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Xitsonga", Tag = "ts" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Татар теле", Tag = "tt" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ئۇيغۇرچە (Uyghur)", Tag = "ug" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Українська", Tag = "uk" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "اردو", Tag = "ur" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Oʻzbek tili", Tag = "uz" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Tiếng Việt", Tag = "vi" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Wolof", Tag = "wo" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "isiXhosa", Tag = "xh" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "ייִדיש (Yiddish)", Tag = "yi" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Yorùbá", Tag = "yo" });
            // The two Chinese entries are the targets of all zh mappings in the special-case
            // table; a language-only match on "zh" picks this one because it comes before "zh-TW".
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "简体中文", Tag = "zh-CN" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "繁體中文", Tag = "zh-TW" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "isiZulu", Tag = "zu" });

            // Set default selection
            cmbLanguage.SelectedIndex = 0; // English
        }

        /// <summary>
        /// Chooses the initial selection from the current UI culture and the current culture. The
        /// || chain stops at the first matcher that returns true, so its order sets the precedence:
        /// exact UI name, exact culture name, UI special case, UI language code, culture special
        /// case, culture language code. Example: with UI culture "fr-CA" and culture "de-DE",
        /// Deutsch is selected, because the exact match on "de-DE" comes before the UI special case
        /// that would map fr-CA to fr-FR.
        /// </summary>
        private void DetectAndSelectSystemLanguage()
        {
            // Any exception from the culture lookups or the matchers lands in the catch below,
            // which selects English instead of letting construction fail.
            try
            {
                // Get system culture info
                CultureInfo systemCulture = CultureInfo.CurrentCulture;
                // Another trace: with both cultures "nl-BE", the exact matches fail and the
                // special-case table has no key starting with "nl-", so TwoLetterISOLanguageName
                // "nl" finally matches the Nederlands item.
                CultureInfo uiCulture = CultureInfo.CurrentUICulture;

                // Try to match UI culture first, then system culture
                if (TrySelectLanguageByExactMatch(uiCulture.Name) ||
                    TrySelectLanguageByExactMatch(systemCulture.Name) ||
                    TrySelectLanguageBySpecialCases(uiCulture.Name) ||
                    TrySelectLanguageByLanguageOnly(uiCulture.TwoLetterISOLanguageName) ||
                    TrySelectLanguageBySpecialCases(systemCulture.Name) ||
                    TrySelectLanguageByLanguageOnly(systemCulture.TwoLetterISOLanguageName))
                {
                    // The matcher that returned true has already set SelectedItem, so nothing is
                    // left to do.
                    return;
                }

                // If no match found, keep English as default
                SetDefaultEnglishLanguage();
            }
            catch (Exception)
            {
                // If any error occurs during language detection, keep English as default
                SetDefaultEnglishLanguage();
            }
        }

        /// <summary>
        /// Selects the first item whose Tag equals the full culture name, ignoring case: "en-us"
        /// selects English, but "de" does not match "de-DE". On no match it returns false and
        /// leaves the current selection as it was.
        /// </summary>
        private bool TrySelectLanguageByExactMatch(string cultureName)
        {
            // The foreach casts each item to ComboBoxItem, which holds because PopulateLanguages
            // adds only ComboBoxItem objects.
            foreach (ComboBoxItem item in cmbLanguage.Items)
            {
                string? tag = item.Tag as string;
                if (!string.IsNullOrEmpty(tag) && string.Equals(tag, cultureName, StringComparison.OrdinalIgnoreCase))
                {
                    cmbLanguage.SelectedItem = item;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches on the language part alone. Each tag is cut at its first hyphen, that part is
        /// compared with languageCode ignoring case, and the first item in list order wins.
        /// Example: "zh" selects 简体中文 (zh-CN) and "en" selects English (en-US).
        /// </summary>
        private bool TrySelectLanguageByLanguageOnly(string languageCode)
        {
            // An empty code cannot match any tag, so it returns false without scanning.
            if (string.IsNullOrEmpty(languageCode))
                return false;

            foreach (ComboBoxItem item in cmbLanguage.Items)
            {
                string? tag = item.Tag as string;
                if (!string.IsNullOrEmpty(tag))
                {
                    // Extract language part from tag (e.g., "en" from "en-US")
                    string[] tagParts = tag.Split('-');
                    // Split always returns at least one element, so tagParts[0] is the whole tag
                    // when it has no hyphen, e.g. "af".
                    if (tagParts.Length > 0 && string.Equals(tagParts[0], languageCode, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbLanguage.SelectedItem = item;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Maps culture names that no list entry carries onto a listed tag. A direct lookup in the
        /// case-insensitive table comes first. Failing that, the part before the first hyphen is
        /// used to find any table key that begins with that language plus a hyphen, and that key's
        /// target is selected. The table is built fresh on each call.
        /// </summary>
        private bool TrySelectLanguageBySpecialCases(string cultureName)
        {
            if (string.IsNullOrEmpty(cultureName))
                return false;

            // Handle special cases for Chinese and Portuguese that might not match exactly
            var specialCases = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Chinese variants
                { "zh-Hans", "zh-CN" },  // Chinese Simplified
                { "zh-CHS", "zh-CN" },   // Chinese Simplified
                { "zh-SG", "zh-CN" },    // Chinese Singapore (use Simplified)
                { "zh-CHT", "zh-TW" },   // Chinese Traditional
                { "zh-Hant", "zh-TW" },  // Chinese Traditional
                { "zh-HK", "zh-TW" },    // Chinese Hong Kong (use Traditional)
                { "zh-MO", "zh-TW" },    // Chinese Macau (use Traditional)
                
                // Portuguese variants
                { "pt", "pt-PT" },       // Generic Portuguese -> European
                
                // English variants - map to major English regions
                { "en-GB", "en-US" },    // British English -> US English
                { "en-CA", "en-US" },    // Canadian English -> US English
                { "en-AU", "en-US" },    // Australian English -> US English
                { "en-NZ", "en-US" },    // New Zealand English -> US English
                { "en-IE", "en-US" },    // Irish English -> US English
                { "en", "en-US" },       // Generic English -> US English
                
                // Spanish variants - map to major Spanish region
                { "es-MX", "es-ES" },    // Mexican Spanish -> Spain Spanish
                { "es-AR", "es-ES" },    // Argentinian Spanish -> Spain Spanish
                { "es-CL", "es-ES" },    // Chilean Spanish -> Spain Spanish
                { "es-CO", "es-ES" },    // Colombian Spanish -> Spain Spanish
                { "es-US", "es-ES" },    // US Spanish -> Spain Spanish
                { "es", "es-ES" },       // Generic Spanish -> Spain Spanish
                
                // French variants - map to major French region
                { "fr-CA", "fr-FR" },    // Canadian French -> France French
                { "fr-BE", "fr-FR" },    // Belgian French -> France French
                { "fr-CH", "fr-FR" },    // Swiss French -> France French
                { "fr", "fr-FR" },       // Generic French -> France French
                
                // German variants - map to German from Germany
                { "de-AT", "de-DE" },    // Austrian German -> Germany German
                { "de-CH", "de-DE" },    // Swiss German -> Germany German
                { "de-LI", "de-DE" },    // Liechtenstein German -> Germany German
                { "de", "de-DE" }        // Generic German -> Germany German
            };

            // Direct hit, e.g. "zh-HK" gives "zh-TW" and "es-MX" gives "es-ES".
            if (specialCases.TryGetValue(cultureName, out string? targetTag))
            {
                return SelectLanguageByTag(targetTag);
            }

            // Try pattern matching for complex cultures (alternative to switch-case)
            // Extract base language code (e.g., "zh" from "zh-Hans-CN")
            string baseLanguage = cultureName.Split('-')[0].ToLower();

            // Check if any special case starts with the base language
            foreach (var kvp in specialCases)
            {
                // Prefix fallback for names missing from the table: "en-ZA" has base "en", the key
                // "en-GB" starts with "en-", so English is selected; "es-PE" likewise reaches
                // "es-ES". Every en, es, fr and de key shares one target, so which key is hit
                // first does not matter for them. For zh the two targets differ, and the result
                // depends on the order in which the dictionary enumerates its keys. "pt-AO" finds
                // no key starting with "pt-", since the only Portuguese key is the bare "pt", and
                // so falls through.
                if (kvp.Key.StartsWith(baseLanguage + "-", StringComparison.OrdinalIgnoreCase))
                {
                    return SelectLanguageByTag(kvp.Value);
                }
            }

            // Returning false lets the chain in DetectAndSelectSystemLanguage move on to the next
            // matcher.
            return false;
        }

        /// <summary>
        /// Uses the same comparison as TrySelectLanguageByExactMatch and serves the targets of the
        /// special-case table. Each target there ("zh-CN", "zh-TW", "pt-PT", "en-US", "es-ES",
        /// "fr-FR", "de-DE") exists in the list, so a table hit always ends in a selected item.
        /// </summary>
        private bool SelectLanguageByTag(string tag)
        {
            foreach (ComboBoxItem item in cmbLanguage.Items)
            {
                string? itemTag = item.Tag as string;
                if (!string.IsNullOrEmpty(itemTag) && string.Equals(itemTag, tag, StringComparison.OrdinalIgnoreCase))
                {
                    cmbLanguage.SelectedItem = item;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Puts English back as the selection after detection finds nothing or throws, overriding
        /// any item a matcher selected before an exception.
        /// </summary>
        private void SetDefaultEnglishLanguage()
        {
            // Find and select English (US) as default
            foreach (ComboBoxItem item in cmbLanguage.Items)
            {
                // Plain string equality is case-sensitive, so this matches only the tag exactly as
                // written in PopulateLanguages.
                if ((item.Tag as string) == "en-US")
                {
                    cmbLanguage.SelectedItem = item;
                    break;
                }
            }

            // If no English found, select first item as fallback
            if (cmbLanguage.SelectedItem == null && cmbLanguage.Items.Count > 0)
            {
                // Runs only if there is no en-US item and nothing is selected. Because
                // PopulateLanguages already selected index 0, SelectedItem is normally non-null
                // here, and an empty list leaves the selection empty.
                cmbLanguage.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Persists and applies the chosen language. The steps run in order: check the tag, save
        /// it, apply it, then show the confirmation. A failure at any step skips the steps after
        /// it.
        /// </summary>
        private void cmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern match skips the case where the selection is cleared and SelectedItem is
            // null.
            if (cmbLanguage.SelectedItem is ComboBoxItem selectedItem)
            {
                string? tag = selectedItem.Tag as string;
                // An item without a tag is treated as English rather than saving an empty
                // preference.
                if (string.IsNullOrEmpty(tag))
                {
                    // Fallback to default English if tag is null or empty
                    tag = "en-US";
                }

                // The CultureInfo constructor throws CultureNotFoundException for a name .NET does
                // not recognise, which sends control to the English fallback below before anything
                // is saved.
                try
                {
                    // Validate the culture tag
                    var culture = new CultureInfo(tag);
                    
                    // Save selected language using the shared settings system
                    var settings = UserSettings.LoadSettings();
                    // The settings are loaded, this one property is changed, and they are saved
                    // back, so the preference is stored before LocalizationManager applies it. If
                    // SetLanguage then throws, the new preference stays saved and the general
                    // catch swallows the error without showing the confirmation.
                    settings.PreferredLanguage = tag;
                    UserSettings.SaveSettings(settings);

                    // Apply language change immediately using LocalizationManager
                    LocalizationManager.Instance.SetLanguage(tag);

                    // Show sleek notification
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5));
                    // Timeline of the confirmation text: the fade-in runs from 0 to 0.5 s, taking
                    // opacity from 0 to 1; the fade-out waits until 2 s and then runs to 2.5 s,
                    // from 1 back to 0, and the text stays invisible afterwards.
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5))
                    {
                        BeginTime = TimeSpan.FromSeconds(2) // Start fading out after 2 seconds
                    };

                    LanguageSavedText.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                    // The first BeginAnimation call replaces any animation still running on
                    // Opacity, so a quick second change restarts the sequence; Compose then adds
                    // the fade-out alongside the fade-in instead of cancelling it.
                    LanguageSavedText.BeginAnimation(UIElement.OpacityProperty, fadeOut, HandoffBehavior.Compose);
                }
                catch (CultureNotFoundException)
                {
                    // Fallback to English if culture is not supported
                    var settings = UserSettings.LoadSettings();
                    // Stores and applies en-US when the selected tag is not a known culture. The
                    // combo box still shows the item the user picked, and no confirmation appears.
                    settings.PreferredLanguage = "en-US";
                    UserSettings.SaveSettings(settings);
                    // An exception thrown inside this catch block is not caught by the catch
                    // (Exception) that follows, so it leaves the handler.
                    LocalizationManager.Instance.SetLanguage("en-US");
                }
                catch (Exception)
                {
                    // Ignore any other unexpected errors during language setting
                }
            }
        }
    }
}
