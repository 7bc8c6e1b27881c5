using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ClassicPatcher {
    /// <summary>
    /// The game client's own neuz.ini in the game folder. Releases never carry .ini files, so
    /// the player's settings survive every update.
    /// </summary>
    internal static class DisplaySettings {
        static string SettingsFile(string directory) {
            string file = Path.Combine(Path.GetFullPath(directory), "neuz.ini");
            Engine.NoLinks(file);
            return file;
        }

        /// <summary>
        /// The whole text, so that any change shows when two reads are compared. Null when the
        /// game has no settings yet.
        /// </summary>
        public static string Read(string directory) {
            string file = SettingsFile(directory);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        public static void EnsureDefault(string directory) {
            if (Read(directory) == null) {
                Write(directory, 1024, 768, false);
            }
        }

        /// <summary>
        /// Returns the words after key on its line, e.g. "resolution 1024 768" gives "1024",
        /// "768"; null when the line is missing.
        /// </summary>
        public static string[] Value(string text, string key) {
            foreach (string line in (text ?? "").Split('\n')) {
                string[] words = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 1 && string.Equals(words[0], key, StringComparison.OrdinalIgnoreCase)) {
                    return words.Skip(1).ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces only the resolution and fullscreen lines; every other non-blank line the
        /// client wrote stays as it was.
        /// </summary>
        public static void Write(string directory, int width, int height, bool fullScreen) {
            string file = SettingsFile(directory);
            var lines = new List<string>();
            foreach (string line in (Read(directory) ?? "").Split('\n').Select(l => l.TrimEnd('\r'))) {
                if (line.Length != 0 && Value(line, "resolution") == null && Value(line, "fullscreen") == null) {
                    lines.Add(line);
                }
            }
            lines.Add("resolution " + width + " " + height);
            lines.Add("fullscreen " + (fullScreen ? 1 : 0));
            try {
                File.WriteAllText(file, string.Join("\r\n", lines) + "\r\n");
            } catch (UnauthorizedAccessException ex) {
                throw new IOException("The game settings could not be saved. Make neuz.ini in the game folder writable and try again.", ex);
            }
        }
    }
}
