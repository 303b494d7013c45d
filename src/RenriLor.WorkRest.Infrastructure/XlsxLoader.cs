/*
 * Opens an Excel workbook with ClosedXML after loading the whole file into memory and rewriting
 * its drawing parts. Any picture name in a drawing that contains one of the listed characters is
 * replaced with a generic name before ClosedXML parses the package. Only the in-memory copy
 * changes; the file on disk is never written.
 */
using ClosedXML.Excel;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace RenriLor.WorkRest.Infrastructure;

public static partial class XlsxLoader
{
    /// <summary>
    /// Group 1 is the tag up to the opening quote of name, group 2 the name value and group 3 the
    /// closing quote.
    /// </summary>
    [GeneratedRegex("(<xdr:cNvPr\\b[^>]*?\\bname=\")([^\"]*)(\")")]
    private static partial Regex PictureName();

    static readonly char[] Invalid = [':', '\\', '/', '?', '*', '[', ']'];

    public static XLWorkbook Open(string path)
    {
        var buffer = new MemoryStream();
        using (var input = File.OpenRead(path)) input.CopyTo(buffer);
        Sanitize(buffer);
        // Rewound so ClosedXML reads the package from its start.
        buffer.Position = 0;
        return new XLWorkbook(buffer);
    }

    internal static bool Sanitize(MemoryStream package)
    {
        var changed = false;
        package.Position = 0;
        // leaveOpen keeps the caller's MemoryStream usable after the archive is disposed, which is
        // when Update mode writes the changes into it.
        using var archive = new ZipArchive(package, ZipArchiveMode.Update, true);
        // ToList takes a snapshot because entries are deleted and recreated inside the loop.
        foreach (var entry in archive.Entries
            .Where(e => e.FullName.StartsWith("xl/drawings/", StringComparison.OrdinalIgnoreCase)
                     && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            string raw;
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8)) raw = reader.ReadToEnd();
            // The counter advances on every match, changed or not, so a bad name becomes Picture N
            // for its position in that part: a third picture named a/b becomes Picture 3.
            var counter = 0;
            var cleaned = PictureName().Replace(raw, m =>
            {
                counter++;
                return m.Groups[2].Value.IndexOfAny(Invalid) >= 0
                    ? $"{m.Groups[1].Value}Picture {counter}{m.Groups[3].Value}"
                    : m.Value;
            });
            // Unchanged parts are left as they are; a changed part is replaced by deleting it and
            // creating a new entry with the same name, written as UTF-8 without a byte order mark.
            if (cleaned == raw) continue;
            changed = true;
            var name = entry.FullName;
            entry.Delete();
            using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(cleaned);
        }
        return changed;
    }
}
