/*
 * Immutable record of one recent-files entry: folder, file name, last write time, revision, author
 * and label.
 */
using System;

internal class CachedDocument(string folder, string fileName, DateTime lastWriteUtc, int revision, string author, string label)
{
    public string Folder => folder;
    public string FileName => fileName;
    public DateTime LastWriteUtc => lastWriteUtc;
    public int Revision => revision;
    public string Author => author;
    public string Label => label;
}
