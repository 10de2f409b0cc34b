/*
 * Parses the Revu recent-files binary stream into CachedDocument records: a header holding the
 * record count, followed by that many records read in sequence.
 */
using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{
    public static CachedDocument[] ReadDocuments(BinaryReader binaryReader)
    {
        // The first two header fields are read only to advance the stream to the count.
        binaryReader.ReadUInt32();
        binaryReader.ReadInt64();
        var count = binaryReader.ReadUInt32();
        // An unsigned count above int.MaxValue turns negative in the cast, and Range then throws;
        // the caller catches this.
        return Enumerable.Range(1, (int)count).Select(_ => ReadRecentFilesRecord(binaryReader)).ToArray();
    }

    private static CachedDocument ReadRecentFilesRecord(BinaryReader binaryReader)
    {
        // Two leading per-record fields are read only to advance the stream.
        binaryReader.ReadInt64();
        binaryReader.ReadBoolean();
        var folder = binaryReader.ReadString();
        var fileName = binaryReader.ReadString();
        // The value is taken as ticks, so the resulting DateTime has an unspecified Kind.
        var lastWriteUtc = new DateTime(binaryReader.ReadInt64());
        var revision = binaryReader.ReadInt32();
        var author = binaryReader.ReadString();
        var label = binaryReader.ReadString().Trim();
        return new CachedDocument(folder, fileName, lastWriteUtc, revision, author, label);
    }
}
