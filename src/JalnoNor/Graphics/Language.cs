/*
 * Language describes a selectable UI language, compared by display text without regard to case.
 */
using System;

namespace JalnoNor.Graphics
{
    public class Language
    {
        public string? Filename { get; set; }
        public string? DisplayText { get; set; }
        public bool IsRTL { get; set; } = false;
        public string Title => DisplayText;
        /// <summary>
        /// Picture shown beside the title on the language buttons, when the language has one.
        /// </summary>
        public DXImage Image { get; set; }

        /// <summary>
        /// Only DisplayText is compared; Filename, IsRTL and Image play no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            else if (obj is Language)
                return ((Language)obj).DisplayText.ToLower() == DisplayText.ToLower();
            else return false;
        }
        /// <summary>
        /// Checks for null on the left first, so two nulls are equal and a null left side never
        /// calls Equals.
        /// </summary>
        public static bool operator ==(Language l1, Language l2)
        {
            if (l1 is null) return l2 is null;
            return l1.Equals(l2);
        }
        public static bool operator !=(Language l1, Language l2)
        {
            return !(l1 == l2);
        }
        public override string ToString()
        {
            return DisplayText;
        }
    }
}
