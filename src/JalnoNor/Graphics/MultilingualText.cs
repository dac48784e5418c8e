/*
 * MultilingualText keeps one text as two strings: String1 is the default and String2 is shown when
 * the selected language's display text equals the literal in ActiveString. Both can travel as one
 * encoded string "first<:>second", and text prefixed with "rtls:" becomes a StandardText whose
 * strings come from the SharedResources string cache by key. The Add overloads turn StandardText
 * operands into plain pairs through that cache, then join the first strings together and the
 * second strings together.
 */
using System;
using System.Linq;

namespace JalnoNor.Graphics
{
    public class MultilingualText
    {
        public virtual int SupportedLanguages { get; private set; } = 0;
        /// <summary>
        /// Values of SupportedLanguages: a text with a second, right-to-left string has two.
        /// </summary>
        public static class SupportableLanguages
        {
            public const int English_Right2left = 2;
        }
        public SharedResources SharedResources { get; private set; }
        /// <summary>
        /// Writing Common makes both strings equal, so the text counts as one language.
        /// </summary>
        public string Common
        {
            get => String1;
            set
            {
                String1 = String2 = value;
                SupportedLanguages = 1;
            }
        }
        /// <summary>
        /// Decodes an encoded string into its two halves, for example "Hi&lt;:&gt;Salam" into "Hi"
        /// and "Salam".
        /// </summary>
        protected MultilingualText(SharedResources themedResources, string str) : this(themedResources, DecodeUniversalText(str)[0], DecodeUniversalText(str)[1])
        {

        }
        public static MultilingualText Empty(SharedResources sharedResources)
        {
            return new MultilingualText(sharedResources, "", "");
        }
        public MultilingualText(SharedResources themedResources, string string1, string string2)
        {
            // A null second string copies the first, so the text counts as one language.
            if (string2 == null) string2 = string1;
            String1 = string1;
            String2 = string2;
            SupportedLanguages = string1 == string2 ? 1 : 2;
            SharedResources = themedResources;
        }

        public virtual string String1 { get; protected set; } = "";
        public virtual string String2 { get; protected set; } = "";
        /// <summary>
        /// Any other selected language gets String1.
        /// </summary>
        public virtual string ActiveString => SharedResources.SelectedLanguage.DisplayText == "اردو" ? String2 : String1;

        public static implicit operator string(MultilingualText text) => text.SingleCodedText();
        /// <summary>
        /// The string is parsed and placed before t2.
        /// </summary>
        public static MultilingualText Add(string t1, StandardText t2) => Add(Parse(t2.SharedResources, t1), t2);
        public static MultilingualText Add(StandardText t1, string t2) => Add(t1, Parse(t1.SharedResources, t2));
        /// <summary>
        /// The StandardText key indexes StringsCache, whose entry gives the first string at [0] and
        /// the second at [1].
        /// </summary>
        public static MultilingualText Add(MultilingualText t1, StandardText t2)
        {
            if (t1 is StandardText) return Add((StandardText)t1, t2);
            if (t1.SharedResources == null) t1.SharedResources = t2.SharedResources;
            var res = t1.SharedResources;
            string str1 = res.StringsCache[t2.Key][0];
            string str2 = res.StringsCache[t2.Key][1];
            return Add(t1, new MultilingualText(res, str1, str2));
        }
        public static MultilingualText Add(StandardText t1, MultilingualText t2)
        {
            if (t2 is StandardText) return Add(t1, (StandardText)t2);
            var res = t1.SharedResources;
            string str1 = res.StringsCache[t1.Key][0];
            string str2 = res.StringsCache[t1.Key][1];
            return Add(new MultilingualText(res, str1, str2), t2);
        }
        public static MultilingualText Add(StandardText t1, StandardText t2)
        {
            if (t1.SharedResources == null) t1.SharedResources = t2.SharedResources;
            var res = t1.SharedResources;
            string str1 = res.StringsCache[t1.Key][0];
            string str2 = res.StringsCache[t1.Key][1];
            string str3 = res.StringsCache[t2.Key][0];
            string str4 = res.StringsCache[t2.Key][1];
            return Add(new MultilingualText(res, str1, str2), new MultilingualText(res, str3, str4));
        }
        public static MultilingualText Add(MultilingualText t1, MultilingualText t2)
        {
            if (t1 is StandardText && !(t2 is StandardText)) return Add((StandardText)t1, t2);
            else if (t2 is StandardText && !(t1 is StandardText)) return Add(t1, (StandardText)t2);
            else if (t1 is StandardText && t2 is StandardText) return Add((StandardText)t1, (StandardText)t2);
            // Both operands are plain texts here, so each is encoded by the implicit string
            // conversion, then decoded and joined side by side.
            return new MultilingualText(t1.SharedResources,
                    Encode(DecodeUniversalText(t1)[0] + DecodeUniversalText(t2)[0],
                           DecodeUniversalText(t1)[1] + DecodeUniversalText(t2)[1]));
        }
        /// <summary>
        /// Works on encoded strings: Add("a&lt;:&gt;b", "c&lt;:&gt;d") gives "ac&lt;:&gt;bd", and
        /// an unencoded "x" counts as "x&lt;:&gt;x".
        /// </summary>
        public static string Add(string codded1, string codded2) => Encode(DecodeUniversalText(codded1)[0] + DecodeUniversalText(codded2)[0],
                           DecodeUniversalText(codded1)[1] + DecodeUniversalText(codded2)[1]);
        public static string Encode(string str1, string str2)
        {
            return str1 + "<:>" + str2;
        }
        public virtual string SingleCodedText()
        {
            return Encode(String1, String2);
        }
        public static MultilingualText Parse(SharedResources sharedResources, string text)
        {
            // The prefix test ignores case; leading spaces after "rtls:" are trimmed from the key.
            if (text.ToLower().StartsWith("rtls:"))
                return new StandardText(sharedResources, text.Substring(5).TrimStart(' '));
            else 
                return new MultilingualText(sharedResources, text);
        }
        /// <summary>
        /// Removes an "rtl:" prefix in any case, then splits at the first "&lt;:&gt;"; text without
        /// a separator is returned as both halves.
        /// </summary>
        internal static string[] DecodeUniversalText(string text)
        {
            if (text.ToLower().StartsWith("rtl:"))
                return DecodeUniversalText(text.Substring(4).TrimStart(' '));
            else if (text.ToLower().StartsWith("rtl: "))
                return DecodeUniversalText(text.Substring(4));
            else
            {
                if (text == null) text = "";
                if (text.Contains("<:>"))
                    return new string[] { text.Substring(0, text.IndexOf("<:>")), text.Substring(text.IndexOf("<:>") + 3) };
                return new string[] { text, text };
            }
        }
        public virtual MultilingualText Clone()
        {
            // Copies SupportedLanguages explicitly rather than leaving the constructor to
            // recompute it from the strings.
            return new MultilingualText(SharedResources, String1, String2) { SupportedLanguages = SupportedLanguages };
        }
        public override string ToString()
        {
            // The two-language form "RTL: a<:>b" decodes back into the same pair through
            // DecodeUniversalText.
            return SupportedLanguages == 1 ? String1 : "RTL: " + String1 + "<:>" + String2;
        }
    }
}
