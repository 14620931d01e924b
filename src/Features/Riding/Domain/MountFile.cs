using System;
using System.Globalization;

namespace SteveTheTroll.Features.Riding.Domain
{
    // The mount file: one line naming the rider and the troll he rides.
    internal static class MountFile
    {
        internal const string FileName = "SteveTheTroll.mount.txt";

        // The file's line; empty when no troll is ridden.
        internal static string Write(long playerId, string trollId)
        {
            // A null or empty troll id writes an empty file, which TryRead reads as no ride.
            if (string.IsNullOrEmpty(trollId)) return "";
            return "player=" + playerId.ToString(CultureInfo.InvariantCulture) + ";troll=" + trollId;
        }

        // Does this file say that the given rider rides a troll, and which one?
        internal static bool TryRead(string? text, long playerId, out string trollId)
        {
            trollId = "";
            if (string.IsNullOrWhiteSpace(text)) return false;
            var line = text!.Trim();
            // Only the first line is read.
            int cr = line.IndexOfAny(new[] { '\r', '\n' });
            if (cr >= 0) line = line.Substring(0, cr);
            var parts = line.Split(';');
            // A troll id containing ';' splits into more than 2 parts and is rejected.
            if (parts.Length != 2 || !parts[0].StartsWith("player=") || !parts[1].StartsWith("troll="))
                return false;
            // The offsets 7 and 6 are the lengths of "player=" and "troll=". Invariant culture
            // keeps the parse independent of locale, and a file for another player is ignored.
            if (!long.TryParse(parts[0].Substring(7), NumberStyles.Integer, CultureInfo.InvariantCulture, out long file)
                || file != playerId)
                return false;
            string troll = parts[1].Substring(6).Trim();
            if (troll.Length == 0) return false;
            trollId = troll;
            return true;
        }
    }
}
