namespace Evleren.Core.Assets
{
    /// <summary>
    /// Scene build indexes loaded by number.
    /// </summary>
    public enum AppScene
    {
        /// <summary>"MobileMenu", the app's menu.</summary>
        Menu = 1,
        /// <summary>"GMControl", the GM's session view.</summary>
        Game = 3,
        /// <summary>The creation kit's own menu.</summary>
        CreationKit = 5
    }
}
