/*
 * Rewrites selected numeric entries of a BepInEx config file by multiplying them by a scale, then
 * records completion so the conversion never runs twice. UpgradeText does the text transform on
 * its own: it tracks the current [section], asks the matches callback whether each key belongs to
 * the migration, and rewrites only those values. Every other character and line ending is kept.
 * Upgrade adds the file handling around it: it checks a sidecar record file, swaps in the
 * converted text through a temporary file and File.Replace with a timestamped backup, writes the
 * record only afterwards, and then reloads the config.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace PeakGameMeters
{
    /// <summary>Converts Unity metres to PEAK game metres exactly once. The migration
    /// record is written only after the converted config has been replaced.</summary>
    internal static class GameMeterMigration
    {
        /// <summary>
        /// Written as the first line of converted text and as the whole content of the sidecar
        /// record; its presence in either one stops a second conversion.
        /// </summary>
        internal const string Marker = "# PEAK game-metre migration v1 completed";

        internal static string UpgradeText(string text, float scale, Func<string, string, bool> matches)
        {
            // Text that already carries the marker comes back unchanged, so Upgrade sees no
            // difference and does not rewrite the file.
            if (text.Contains(Marker)) return text;
            // A non-positive or non-finite scale would spoil every matched value, so it throws
            // before any text is produced.
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f)
            {
                throw new InvalidOperationException("Invalid PEAK unitsToMeters.");
            }

            string section = string.Empty;
            // The first line break found is reused for the marker line, so a file with \r\n
            // endings gets \r\n after the marker; text with no line break falls back to the
            // platform newline.
            string lineEnding = Regex.Match(text, @"\r\n|\n|\r").Value;
            if (lineEnding.Length == 0) lineEnding = Environment.NewLine;
            var builder = new StringBuilder(Marker + lineEnding);
            // Each match is one line including its own terminator; the pattern can also match
            // empty at the very end, which the next check drops, so joining all matches rebuilds
            // the input exactly.
            foreach (Match match in Regex.Matches(text, @"[^\r\n]*(?:\r\n|\n|\r|$)"))
            {
                if (match.Length == 0) continue;
                string line = match.Value;
                string trimmed = line.Trim();
                if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                    trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    // The section stays in force for all following lines until the next header;
                    // keys before any header are matched with an empty section name.
                    section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                }
                int equals = line.IndexOf('=');
                // Lines starting with # or ; are never converted, even if they contain '=' and a
                // matching key name.
                if (equals >= 0 &&
                    !trimmed.StartsWith("#", StringComparison.Ordinal) &&
                    !trimmed.StartsWith(";", StringComparison.Ordinal) &&
                    matches(section, line.Substring(0, equals).Trim()))
                {
                    string raw = line.Substring(equals + 1).Trim();
                    float value;
                    // Any matched value that is not a finite number in invariant culture aborts
                    // the whole migration by throwing, so partly converted text is never returned.
                    if (!float.TryParse(raw, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out value) ||
                        float.IsNaN(value) || float.IsInfinity(value))
                    {
                        throw new FormatException(
                            "Invalid legacy distance in section " + section +
                            "; migration aborted.");
                    }
                    // Example: with scale 1.5, the line 'Range = 10' becomes 'Range = 15', and the
                    // key part up to '=' is kept as written.
                    float converted = value * scale;
                    if (float.IsNaN(converted) || float.IsInfinity(converted))
                    {
                        throw new FormatException("Legacy distance overflow; migration aborted.");
                    }
                    // Round-trip format keeps the exact converted float value.
                    string ending = Regex.Match(line, @"(?:\r\n|\n|\r)$").Value;
                    // The original terminator is appended again so the line structure is
                    // unchanged; on a last line without a terminator the ending is empty.
                    line = line.Substring(0, equals + 1) + " " +
                        converted.ToString("R", CultureInfo.InvariantCulture) + ending;
                }
                builder.Append(line);
            }
            return builder.ToString();
        }

        internal static void Upgrade(ConfigFile config, float scale,
            Func<string, string, bool> matches)
        {
            string path = config.ConfigFilePath;
            string marker = path +  ".game-meters-v1";
            // If the record exists it must hold exactly the marker text; any other content throws
            // instead of guessing whether conversion happened.
            if (File.Exists(marker))
            {
                if (File.ReadAllText(marker).Trim() != Marker)
                {
                    throw new IOException("Invalid game-metre migration record: " + marker);
                }
                return;
            }
            // Automatic saving is turned off so that setting config entries cannot write the file
            // between reading and replacing it; the previous setting is restored in the outer
            // finally.
            bool save = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                if (File.Exists(path))
                {
                    string original = File.ReadAllText(path);
                    string converted = UpgradeText(original, scale, matches);
                    // Converted text only equals the original when the original already held the
                    // marker; otherwise the marker line is prepended, so the file is rewritten.
                    if (converted != original)
                    {
                        // A unique temporary name avoids clashing with leftover files, and
                        // File.Replace swaps it in while keeping the old file as a backup named
                        // with a UTC timestamp.
                        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        string backup = path + ".unity-units-" +
                            DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff",
                            CultureInfo.InvariantCulture) + ".bak";
                        try
                        {
                            File.WriteAllText(temp, converted, new UTF8Encoding(false));
                            File.Replace(temp, path, backup);
                        }
                        finally
                        {
                            // The temporary file is removed if writing or replacing failed; after
                            // a successful Replace it no longer exists.
                            if (File.Exists(temp)) File.Delete(temp);
                        }
                    }
                }
                // A missing config file still gets a record, so the directory is created for the
                // record to be written.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string markerTemp = marker + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(markerTemp, Marker, new UTF8Encoding(false));
                    // The record is moved into place in one step, so it is either absent or
                    // complete; File.Move throws if a record already appeared under that name.
                    File.Move(markerTemp, marker);
                }
                finally
                {
                    if (File.Exists(markerTemp)) File.Delete(markerTemp);
                }
                // Reload makes the in-memory entries take the converted values from disk.
                if (File.Exists(path)) config.Reload();
            }
            finally
            {
                config.SaveOnConfigSet = save;
            }
        }
    }
}
