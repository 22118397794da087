using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using tabletka.Core;
using tabletka.Services;

namespace App.Services;

/// <summary>
/// Tags a finished audio file (TagLib#) and places it in the audio folder.
/// </summary>
public static class AudioEnricher
{
    /// <summary>
    /// A blank artist or title leaves that tag as the file has it, and a file whose tags cannot be
    /// written keeps them. The file then moves into the audio folder under a free name unless it
    /// is already there. Returns where the file ended up: the source path if the move failed.
    /// </summary>
    public static async Task<string> EnrichAudioFileAsync(string filePath, string? artist, string? title,
        CancellationToken ct, byte[]? coverArt)
    {
        await Task.Run(() => WriteTags(filePath, artist, title, coverArt), ct).ConfigureAwait(false);

        var targetDir = MediaStorageRouter.AudioDirectory;
        if (string.Equals(Path.GetDirectoryName(filePath), targetDir, StringComparison.OrdinalIgnoreCase))
            return filePath;

        try
        {
            var destPath = MediaStorageRouter.GetUniqueFilePath(Path.Combine(targetDir, Path.GetFileName(filePath)));
            File.Move(filePath, destPath);
            return destPath;
        }
        catch (Exception ex)
        {
            UpdateHelper.LogMessage("media.enrich", "move failed: " + ex.Message);
            return filePath;
        }
    }

    private static void WriteTags(string filePath, string? artist, string? title, byte[]? coverArt)
    {
        if (string.IsNullOrWhiteSpace(artist) && string.IsNullOrWhiteSpace(title) && coverArt is not { Length: > 0 })
            return;

        try
        {
            using var file = TagLib.File.Create(filePath);
            if (!string.IsNullOrWhiteSpace(artist))
                file.Tag.Performers = new[] { artist.Trim() };
            if (!string.IsNullOrWhiteSpace(title))
                file.Tag.Title = title.Trim();
            if (coverArt is { Length: > 0 })
                file.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(coverArt)) };
            file.Save();
        }
        catch (Exception ex)
        {
            // Unknown or damaged formats keep their tags; the file is still delivered.
            UpdateHelper.LogMessage("media.enrich", "tags not written: " + ex.Message);
        }
    }
}
