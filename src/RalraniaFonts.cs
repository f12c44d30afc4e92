/*
 * Loads the bundled regular and bold Roboto files from the fonts folder beside the executable into
 * a private collection and exposes their Roboto family.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;

namespace FreeVpn;

static class RalraniaFonts {
    static readonly PrivateFontCollection Fonts = new();
    public static readonly FontFamily Family = Load();
    static FontFamily Load() {
        foreach (var name in new[] { "roboto-regular.ttf", "roboto-bold.ttf" })
            Fonts.AddFontFile(Path.Combine(AppContext.BaseDirectory, "fonts", name));
        return Fonts.Families.First(f => f.Name == "Roboto");
    }
}
