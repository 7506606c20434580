namespace Annotations
{
    /// <summary>
    /// Menu glyphs GlyphPainter draws. ShellHost names them by their short names, which follow
    /// the declaration order of the glyphs.
    /// </summary>
    internal enum IconKind
    {
        None = 0,
        Video,
        Search,
        List,
        Download,
        Star,
        Settings,
        a = Video,
        B = Search,
        b = List,
        C = Download,
        c = Star,
        D = Settings,
    }
}
