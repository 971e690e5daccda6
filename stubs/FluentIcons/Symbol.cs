// Stand-in for FluentIcons.Common (the served 2.1.x lacks some of these names); see README.
// Each value is the Unicode code point of a plain glyph that SymbolIcon shows for it.
namespace FluentIcons.Common
{
    public enum Symbol
    {
        BorderAll = 0x25A6,
        CircleInlineText = 0x2300,
        Cube = 0x25A3,
        CursorClick = 0x2316,
        DataHistogram = 0x1F4CA,
        Delete = 0x2715,
        Document = 0x1F4C4,
        Draw = 0x270E,
        Edit = 0x270F,
        Eye = 0x1F441,
        EyeOff = 0x1F648,
        Hide = 0x25CC,
        Link = 0x1F517,
        LinkDismiss = 0x2702,
        LinkEdit = 0x2710,
        Lock = 0x1F512,
        LockOpen = 0x1F513,
        Move = 0x2725,
        PlugConnected = 0x1F50C,
        Rename = 0x1F3F7,
        RenameBox = 0x270D,
        Resize = 0x2922,
        Rotate = 0x21BB,
        Rotate360 = 0x27F3,
        Settings = 0x2699,
        Target = 0x25CE
    }

    public enum IconVariant
    {
        Regular
    }
}
