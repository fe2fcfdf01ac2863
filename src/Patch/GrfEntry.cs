/*
 * Holds one archive file's path, three sizes, type byte and absolute payload offset.
 */
namespace ObvaVia.Patch;

internal sealed record GrfEntry(
    string RelativePath,
    int SizeCompressed,
    int SizeCompressedAligned,
    int Size,
    byte EntryType,
    long Offset);
