/*
 * Supplies text looked up by key in a shared string cache, picking the entry that matches the
 * currently selected language. Both string slots return that same looked-up string and ignore
 * assignments. Cloning reuses the shared resources and key, and the coded form is the key with an
 * "RTLS:" prefix.
 */
using System.Linq;

namespace JalnoNor.Graphics
{
    public class StandardText : MultilingualText
    {
        public override int SupportedLanguages { get => SharedResources.SupportedLanguages.Length; }

        public string Key { get; private set; } = null;


        public StandardText(SharedResources themedResources, string key)
            : base(themedResources, "")
        {
            Key = key;
        }


        public override MultilingualText Clone()
        {
            return new StandardText(SharedResources, Key);
        }


        public override string String1 { get => ActiveString; protected set { } }
        public override string String2 { get => ActiveString; protected set { } }

        public override string ActiveString 
        {
            get
            {
                // The array index is the selected language's position in SupportedLanguages, so
                // when the second supported language is selected, element 1 of the key's cached
                // array is returned.
                return SharedResources.StringsCache[Key][SharedResources.SupportedLanguages.ToList().FindIndex((ll) => ll == SharedResources.SelectedLanguage)];
            }
        }

        public override string SingleCodedText()
        {
            return $"RTLS:{Key}";
        }

        public override string ToString()
        {
            return $"RTLS:{Key}";
        }
    }
}
