/*
 * Loads flag images embedded as FreeVpn.flags.{code}.png and caches every lookup, misses included
 * as null, so repeated codes skip the resource read.
 */
using System.Drawing;
namespace FreeVpn;
static class FlagAssets
{
    static readonly Dictionary<string,Image?> Cache=new();
    public static Image? Get(string? code)
    {
        if(code is null) return null;
        if(Cache.TryGetValue(code,out var cached)) return cached;
        using var stream=typeof(FlagAssets).Assembly.GetManifestResourceStream($"FreeVpn.flags.{code}.png");
        if(stream is null) { Cache[code]=null; return null; }
        // The image is copied into a new Bitmap, so the stream and the decoded image can both be
        // disposed.
        using var image=Image.FromStream(stream); return Cache[code]=new Bitmap(image);
    }
}
