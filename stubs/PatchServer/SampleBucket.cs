// Stand-in for the game's patch server, not the real server: writes a small sample bucket in the
// layout the launcher reads (client install, THOR patches, launcher files, news, changelog).
using System.IO.Compression;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObvaVia.Stubs;

/// <summary>
/// Builds the sample bucket into a folder, written from what the launcher's own readers expect:
/// client/ (latest.txt, the chunked manifest, objects/), patch/ (main.ini, the patch list, four THOR
/// patches), launcher/ (launcher.json, the launcher exe, notices.json, banners) and CHANGELOG.md.
/// </summary>
internal static class SampleBucket
{
    public const string ClientVersion = "20261201";
    public const int ChunkSize = 4096;
    public const string LauncherExe = "ZalroNo Launcher.exe";

    public static void Build(string folder)
    {
        BuildClient(Path.Combine(folder, "client"));
        BuildPatches(Path.Combine(folder, "patch"));
        BuildLauncher(Path.Combine(folder, "launcher"));
        File.WriteAllText(Path.Combine(folder, "CHANGELOG.md"), """
            # Changelog

            ## Dec 1, 2026 — Winter Festival

            ### Events
            - The **Winter Festival** runs until January 5.
            - Snowball fights give [festival coins](https://example.invalid/coins) <small>a1b2c3</small>.

            ### Fixes
            - The storage window no longer closes when an item is dragged.

            ## Nov 15, 2026 — Mission Board
            - Mission Board deliveries weigh less.
            """);
    }

    /// <summary>The patcher.settings.json that points the launcher at the bucket served at baseUrl.</summary>
    public static string SettingsJson(string baseUrl) => JsonSerializer.Serialize(new Dictionary<string, string>
    {
        ["LauncherUrl"] = baseUrl + "launcher/launcher.json",
        ["NoticesUrl"] = baseUrl + "launcher/notices.json",
        ["ClientUrl"] = baseUrl + "client/",
        ["PatchUrl"] = baseUrl + "patch/",
        ["ChangelogUrl"] = baseUrl + "CHANGELOG.md",
        ["ClientExecutable"] = "ZalroNo.exe",
        ["ClientArguments"] = "",
    }, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>The client's files: one cut into several chunks, a player-owned setup file, data files.</summary>
    public static readonly IReadOnlyDictionary<string, byte[]> ClientFiles = new Dictionary<string, byte[]>
    {
        ["ZalroNo.exe"] = Enumerable.Range(0, 10_000).Select(i => (byte)(i * 7 % 251)).ToArray(),
        ["opensetup.ini"] = Encoding.UTF8.GetBytes("[Setup]\r\nWidth=1024\r\nHeight=768\r\n"),
        ["sprite.dat"] = Enumerable.Range(0, 3_000).Select(i => (byte)(i % 13)).ToArray(),
        ["readme.txt"] = Encoding.UTF8.GetBytes("ZalroNo client\r\n"),
        ["old.txt"] = Encoding.UTF8.GetBytes("removed by the first patch\r\n"),
    };

    private static void BuildClient(string dir)
    {
        Directory.CreateDirectory(Path.Combine(dir, "objects"));
        Directory.CreateDirectory(Path.Combine(dir, "manifests"));
        var manifest = new StringBuilder($"ZALRONO-MANIFEST 1\nversion {ClientVersion}\ntotal {ClientFiles.Values.Sum(f => f.Length)}\npatchindex 0\ndir savedata\n");
        foreach (var (path, bytes) in ClientFiles)
        {
            manifest.Append($"file {bytes.Length} {path}\n");
            for (var offset = 0; offset < bytes.Length; offset += ChunkSize)
            {
                var chunk = bytes[offset..Math.Min(bytes.Length, offset + ChunkSize)];
                var hash = Convert.ToHexStringLower(SHA256.HashData(chunk));
                File.WriteAllBytes(Path.Combine(dir, "objects", hash), chunk);
                manifest.Append($"chunk {hash} {chunk.Length}\n");
            }
        }
        File.WriteAllText(Path.Combine(dir, "manifests", ClientVersion + ".txt"), manifest.ToString());
        File.WriteAllText(Path.Combine(dir, "latest.txt"), ClientVersion + "\n");
    }

    private static void BuildPatches(string dir)
    {
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        File.WriteAllText(Path.Combine(dir, "main.ini"), "[Main]\r\nfile_url=data/\r\nallow=true\r\npolicy_msg=\r\n\r\n[Patch]\r\nPatchList=patchlist.txt\r\n");
        File.WriteAllText(Path.Combine(dir, "patchlist.txt"), "// index file\r\n1 0001_loose.thor\r\n2 0002_grf.thor\r\n3 0003_grf.thor\r\n4 0004_single.thor\r\n");
        File.WriteAllBytes(Path.Combine(dir, "data", "0001_loose.thor"), Thor(false, "", WithIntegrity(
            ("readme.txt", Text("ZalroNo client, patched\r\n")),
            ("System/news.txt", Text("Winter Festival\r\n")),
            ("old.txt", null))));
        File.WriteAllBytes(Path.Combine(dir, "data", "0002_grf.thor"), Thor(true, "data.grf",
            ("data\\sprite\\poring.spr", Text("sprite v1")),
            ("data\\texture\\sky.bmp", Text("sky v1")),
            ("data\\info.txt", Text("info v1"))));
        File.WriteAllBytes(Path.Combine(dir, "data", "0003_grf.thor"), Thor(true, "data.grf",
            ("data\\info.txt", Text("info v2")),
            ("data\\texture\\sky.bmp", null),
            ("data\\new.txt", Text("new in v3"))));
        File.WriteAllBytes(Path.Combine(dir, "data", "0004_single.thor"), ThorSingle("version.txt", Text(ClientVersion + "-p4")));
    }

    private static void BuildLauncher(string dir)
    {
        Directory.CreateDirectory(Path.Combine(dir, "banners"));
        var exe = Text("stand-in launcher build 1.0.0");
        File.WriteAllBytes(Path.Combine(dir, LauncherExe), exe);
        File.WriteAllText(Path.Combine(dir, "launcher.json"), JsonSerializer.Serialize(new
        {
            version = "1.0.0",
            sha256 = Convert.ToHexStringLower(SHA256.HashData(exe)),
            url = "launcher/" + LauncherExe,
            minVersion = "1.0.0",
        }));
        File.WriteAllBytes(Path.Combine(dir, "banners", "festival.png"), Png(64, 20, 0xe3, 0x26, 0x2f));
        File.WriteAllBytes(Path.Combine(dir, "banners", "discord.png"), Png(64, 20, 0x58, 0x65, 0xf2));
        File.WriteAllText(Path.Combine(dir, "notices.json"), """
            {
              "schema": "zalrono-launcher-notices",
              "version": 3,
              "notices": [
                { "id": "festival", "kind": "event", "date": "2026-12-01",
                  "text": { "en": { "tag": "EVENT", "title": "Winter Festival", "body": "Snowball fights in town until January 5." },
                            "fil": { "tag": "EVENT", "title": "Winter Festival", "body": "Batuhan ng snowball sa bayan hanggang Enero 5." } },
                  "link_url": "https://zalrono.gameserver.example/festival" },
                { "id": "weekly", "kind": "maintenance", "date": "2026-12-03",
                  "text": { "en": { "tag": "MAINTENANCE", "title": "Weekly maintenance", "body": "Wednesday, one hour." } } },
                { "id": "phishing", "kind": "security", "date": "",
                  "text": { "en": { "tag": "", "title": "Beware of fake sites", "body": "Staff never ask for your password." } } }
              ],
              "banners": [
                { "id": "discord", "image_url": "launcher/banners/discord.png", "order": 2, "link_url": "https://zalrono.gameserver.example/discord" },
                { "id": "festival", "image_url": "launcher/banners/festival.png", "order": 1, "link_url": "https://zalrono.gameserver.example/festival" }
              ],
              "links": {
                "register": "https://zalrono.gameserver.example/register",
                "website": { "url": "https://zalrono.gameserver.example/", "label": "zalrono.gameserver.example" },
                "discord": "https://zalrono.gameserver.example/discord",
                "facebook": "https://zalrono.gameserver.example/facebook",
                "youtube": "https://zalrono.gameserver.example/youtube"
              }
            }
            """);
    }

    public static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>The entries plus a data.integrity list of their CRC-32s.</summary>
    public static (string Path, byte[]? Data)[] WithIntegrity(params (string Path, byte[]? Data)[] entries) =>
    [
        .. entries,
        ("data.integrity", Text(string.Concat(entries.Where(e => e.Data is not null)
            .Select(e => $"{e.Path}=0x{Crc32.HashToUInt32(e.Data):X8}\r\n")))),
    ];

    /// <summary>A multi-file THOR: header, zlib payloads, then the zlib table; a null Data is a removal.</summary>
    public static byte[] Thor(bool mergeGrf, string targetGrf, params (string Path, byte[]? Data)[] entries)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, Encoding.Latin1);
        Header(w, mergeGrf, entries.Length, 48, targetGrf);
        var tableFields = ms.Position;
        w.Write(0L);
        using var table = new MemoryStream();
        using var t = new BinaryWriter(table, Encoding.Latin1);
        foreach (var (path, data) in entries)
        {
            t.Write((byte)path.Length);
            t.Write(Encoding.Latin1.GetBytes(path));
            t.Write((byte)(data is null ? 1 : 0));
            if (data is null) continue;
            var packed = Zlib(data);
            t.Write((uint)ms.Position);
            t.Write(packed.Length);
            t.Write(data.Length);
            w.Write(packed);
        }
        var packedTable = Zlib(table.ToArray());
        var tableOffset = (int)ms.Position;
        w.Write(packedTable);
        ms.Position = tableFields;
        w.Write(packedTable.Length);
        w.Write(tableOffset);
        return ms.ToArray();
    }

    /// <summary>A single-file THOR: one loose file after the header.</summary>
    public static byte[] ThorSingle(string path, byte[] data)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, Encoding.Latin1);
        Header(w, false, 1, 33, "");
        var packed = Zlib(data);
        w.Write((byte)0);
        w.Write(packed.Length);
        w.Write(data.Length);
        w.Write((byte)path.Length);
        w.Write(Encoding.Latin1.GetBytes(path));
        w.Write(packed);
        return ms.ToArray();
    }

    private static void Header(BinaryWriter w, bool mergeGrf, int count, short mode, string targetGrf)
    {
        w.Write(Encoding.Latin1.GetBytes("ASSF (C) 2007 Aeomin DEV"));
        w.Write((byte)(mergeGrf ? 1 : 0));
        w.Write((uint)count);
        w.Write(mode);
        w.Write((byte)targetGrf.Length);
        w.Write(Encoding.Latin1.GetBytes(targetGrf));
    }

    private static byte[] Zlib(byte[] data)
    {
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
            zlib.Write(data);
        return output.ToArray();
    }

    /// <summary>A solid-colour RGB PNG for the banner slots.</summary>
    private static byte[] Png(int width, int height, byte r, byte g, byte b)
    {
        var row = new byte[1 + width * 3];
        for (var x = 0; x < width; x++) (row[1 + x * 3], row[2 + x * 3], row[3 + x * 3]) = (r, g, b);
        using var ms = new MemoryStream();
        ms.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        void Chunk(string type, byte[] body)
        {
            byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. body];
            ms.Write(BigEndian((uint)body.Length));
            ms.Write(typed);
            ms.Write(BigEndian(Crc32.HashToUInt32(typed)));
        }
        Chunk("IHDR", [.. BigEndian((uint)width), .. BigEndian((uint)height), 8, 2, 0, 0, 0]);
        Chunk("IDAT", Zlib(Enumerable.Repeat(row, height).SelectMany(x => x).ToArray()));
        Chunk("IEND", []);
        return ms.ToArray();
    }

    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
