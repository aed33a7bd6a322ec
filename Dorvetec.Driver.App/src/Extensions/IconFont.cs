namespace Dorvetec.Driver.App.Extensions
{
    /// <summary>
    /// Glyphs of the Material Design Icons font (MaterialFontFamily).
    /// </summary>
    public static class IconFont
    {
        public const string Close = "\uF156";
    }
}
