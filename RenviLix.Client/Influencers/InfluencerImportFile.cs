/*
 * Reads an uploaded influencer list into one string, rejecting invalid UTF-8, text over the import
 * request's length limit, and blank content.
 */
using System.Text;

namespace RenviLix.Client.Influencers;

public static class InfluencerImportFile
{
    public static async Task<string> ReadAsync(Stream file, CancellationToken ct = default)
    {
        // leaveOpen keeps the caller's stream usable afterwards, a byte order mark can override
        // the strict UTF-8 default, and bufferSize -1 picks the default size.
        using var reader = new StreamReader(
            file,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
            detectEncodingFromByteOrderMarks: true,
            bufferSize: -1,
            leaveOpen: true);
        var text = new StringBuilder();
        var buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            // The check runs before appending, so reading stops once a chunk would pass the limit
            // instead of buffering the whole file.
            if (text.Length + read > InfluencerImportRequest.MaxTextLength)
                throw new ArgumentException("The file is too large. Use a batch of at most 2 million characters.");
            text.Append(buffer, 0, read);
        }

        // Whitespace-only content counts as empty too.
        if (string.IsNullOrWhiteSpace(text.ToString()))
            throw new ArgumentException("current.txt is empty.");
        return text.ToString();
    }
}
