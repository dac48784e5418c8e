/*
 * DXString pairs a MultilingualText with a colour and a shared DXFont for drawing. Text reads the
 * string for the selected language and writes one string for all languages. The font comes from
 * SharedResources at the given size, not from the caller.
 */
using System.Drawing;
using System.Resources;
using JalnoNor.Forms;

namespace JalnoNor.Graphics
{
    public class DXString
    {
        public SharedResources SharedResources { get; private set; }
        public ThemedColor Color { get; set; } = (ThemedColor)System.Drawing.Color.Black;
        /// <summary>
        /// With makeUniversal, textorKey is looked up through GetDXText; otherwise it is parsed, so
        /// an "rtls:" prefix makes it a resource key and an encoded "a&lt;:&gt;b" gives two
        /// strings.
        /// </summary>
        public DXString(SharedResources themedResources, string textorKey = "", int size = 10, bool makeUniversal = false)
        {
            SharedResources = themedResources;
            if(makeUniversal)
                UniversalText = themedResources.GetDXText(textorKey);
            else
                UniversalText = MultilingualText.Parse(themedResources, textorKey);
            DXFont = SharedResources.GetSharedFont(size, "ARIAL");
        }
        public DXString(MultilingualText text, int size = 10, bool makeUniversal = false)
        {
            SharedResources = text.SharedResources;
            UniversalText = text.Clone();
            
            DXFont = SharedResources.GetSharedFont(size, "ARIAL");
        }
        public MultilingualText UniversalText { get; set; }
        /// <summary>
        /// Setting Text goes through Common, which puts the value in both strings and drops
        /// SupportedLanguages to 1.
        /// </summary>
        public string Text 
        { 
            get => UniversalText.ActiveString; 
            set=> UniversalText.Common = value;
        }
        public int SupportedLanguages => UniversalText.SupportedLanguages;

        public DXFont DXFont { get; set; }

        /// <summary>
        /// Builds from an empty string, then replaces the text with a copy and reuses the colour
        /// and whatever DXFont.Clone returns.
        /// </summary>
        public DXString Clone()
        {
            return new DXString(SharedResources)
            {
                UniversalText = UniversalText.Clone(),
                Color = Color,
                DXFont = DXFont.Clone(),
            };
        }
        public override string ToString()
        {
            return Text;
        }
    }
}
