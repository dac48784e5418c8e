namespace JalnoNor
{
    /// <summary>
    /// Holds a colour either fixed at construction or looked up by name in shared resources and
    /// refreshed whenever the theme changes.
    /// </summary>
    public class ThemedColor
    {
        private System.Drawing.Color _cache = System.Drawing.Color.Transparent;
        string name;

        /// <summary>
        /// Creates a themed color object from a color
        /// </summary>
        /// <param name="c">The color to base on</param>
        public ThemedColor(System.Drawing.Color c)
        {
            // A colour built this way has no resources or name, so it never follows theme changes.
            _cache = c;
        }

        /// <summary>
        /// Gets the alpha component of the color
        /// </summary>
        public byte A { get => _cache.A; }
        /// <summary>
        /// Gets the red component of the color
        /// </summary>
        public byte R { get => _cache.R; }
        /// <summary>
        /// Gets the green component of the color
        /// </summary>
        public byte G { get => _cache.G; }
        /// <summary>
        /// Gets the blue component of the color
        /// </summary>
        public byte B { get => _cache.B; }

        /// <summary>
        /// The themed resources used to look up the color
        /// </summary>
        public SharedResources ThemedResources
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates a themed color object basing on a color name
        /// </summary>
        /// <param name="themedResources">The themed resources to look into for the color</param>
        /// <param name="name">The name of the color</param>
        public ThemedColor(SharedResources themedResources, string name)
        {
            this.name = name;
            ThemedResources = themedResources;
            // Fetched once now so the colour is valid before any theme change event fires.
            _cache = ThemedResources.GetColor(name);
            // The handler keeps this object reachable for as long as the resources object lives,
            // and it is never unsubscribed.
            themedResources.OnThemeChanged += (object s, SharedResources.ThemeEventArgs e) =>
            {
                _cache = ThemedResources.GetColor(name);
            };
        }

        /// <summary>
        /// Implicit conversion from themed color to real color
        /// </summary>
        /// <param name="c">The themed color to base on</param>
        public static implicit operator System.Drawing.Color(ThemedColor c) => c._cache;

        /// <summary>
        /// Implicit conversion from real color to themed color
        /// </summary>
        /// <param name="c">The real color to base on</param>
        public static implicit operator ThemedColor(System.Drawing.Color c) => new ThemedColor(c);

        public static ThemedColor Black => new ThemedColor(System.Drawing.Color.Black);
    }
}
