/*
 * Tests two file formats through their parsers and writers: Vdf key-value text is read from a
 * library list, and an Nbt tag tree is written, read back, and rejected when it is truncated or a
 * string is too long.
 */
using Xunit;
using ModLaunch.Games;
using ModLaunch.Minecraft;
using static ModLaunch.Minecraft.Nbt;

namespace ModLaunch.Tests;

public class FormatTests
{
    [Fact]
    public void VdfReadsSteamLibraryFolders()
    {
        var root = Vdf.Parse("""
            "libraryfolders"
            {
                // Steam writes one block per library
                "0"
                {
                    "path"      "C:\\Program Files (x86)\\Steam"
                    "apps" { "413150" "1234" "892970" "99" }
                }
                "1" { "path" "D:\\SteamLibrary" "apps" { } }
            }
            """);
        // Key lookups ignore case: "LibraryFolders" finds the lowercase key in the text.
        Assert.Equal(@"C:\Program Files (x86)\Steam", Vdf.Get(root, "LibraryFolders", "0", "path"));
        Assert.Equal("99", Vdf.Get(root, "libraryfolders", "0", "apps", "892970"));
        Assert.Equal(@"D:\SteamLibrary", Vdf.Get(root, "libraryfolders", "1", "path"));
        // A path that does not exist gives null rather than an exception.
        Assert.Null(Vdf.Get(root, "libraryfolders", "2", "path"));
    }

    [Fact]
    public void NbtWritesAndReadsBackServersDat()
    {
        // One server entry, built as a compound of name, ip and a hidden byte.
        Tag Server(string name, string ip) =>
            new(TCompound, new List<(string, Tag)> { ("name", new(TString, name)), ("ip", new(TString, ip)), ("hidden", new(TByte, (sbyte)0)) });
        var dat = new Tag(TCompound, new List<(string, Tag)>
        {
            ("servers", new(TList, new ListValue(TCompound, [Server("Дом", "127.0.0.1:25565"), Server("Lan", "localhost")])))
        });
        var back = Read(Write(dat));
        var servers = ((ListValue)Child(back, "servers")!.Value).Items;
        Assert.Equal(2, servers.Count);
        Assert.Equal(["Дом", "Lan"], servers.Select(s => Str(s, "name")));
        Assert.Equal("127.0.0.1:25565", Str(servers[0], "ip"));
        // Input that ends before a string tag's data can be read throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Read([TString, 0, 0]));
        // 'ж' takes two bytes in UTF-8.
        var big = new Tag(TCompound, new List<(string, Tag)> { ("name", new(TString, new string('ж', 40000))) });
        Assert.Throws<InvalidDataException>(() => Write(big));                                  // 80000 bytes do not fit a 16-bit length
    }
}
