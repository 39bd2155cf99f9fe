using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;

namespace CharDB.SQLite
{
    /// <summary>
    /// Names, finds and prunes the save copies of a storage file in the backup folder. A save of
    /// "CharDB.db" with tag 1700000000 is named "chardb_1700000000_Incremental.db": the file's
    /// lower-case name, the tag and the save type.
    /// </summary>
    public static class SQLiteStorageHelpers
    {
        public const string c_BACKUP_PATH = "Backups";

        public enum SaveType
        {
            Incremental,
            Hourly,
            Daily,
        }

        // How many saves of each type RollBackups keeps
        public static readonly Dictionary<SaveType, int> c_savesKept = new Dictionary<SaveType, int>()
        {
            { SaveType.Incremental, 12 },
            { SaveType.Hourly, 24 },
            { SaveType.Daily, 30 },
        };

        public static string BuildSaveFileName(string _fileName, string _tag, SaveType _saveType)
        {
            return GetPrefix(_fileName) + "_" + _tag + "_" + _saveType + Path.GetExtension(_fileName);
        }

        /// <summary>
        /// The newest save whose name starts with the prefix and whose tag is not above _maxTag,
        /// or null when there is none.
        /// </summary>
        public static string GetLatestSave(string _fileName, ulong _maxTag, string _prefix)
        {
            return GetSaves(_fileName)
                .Where(item => item.StartsWith(_prefix + "_") && item.Tag <= _maxTag)
                .OrderByDescending(item => item.Tag)
                .Select(item => item.FileName)
                .FirstOrDefault();
        }

        /// <summary>
        /// The tag part of a save's file name; null for null.
        /// </summary>
        public static string ParseBackupTag(string _saveFileName)
        {
            if (_saveFileName == null)
            {
                return null;
            }
            string[] parts = Path.GetFileNameWithoutExtension(_saveFileName).Split('_');
            return parts.Length >= 3 ? parts[parts.Length - 2] : null;
        }

        /// <summary>
        /// Keeps the newest saves of each type, as many as c_savesKept says, and deletes the rest.
        /// </summary>
        public static void RollBackups(string _fileName)
        {
            foreach (var group in GetSaves(_fileName).GroupBy(item => item.Type))
            {
                foreach (var old in group.OrderByDescending(item => item.Tag).Skip(c_savesKept[group.Key]))
                {
                    File.Delete(Path.Combine(c_BACKUP_PATH, old.FileName));
                }
            }
        }

        /// <summary>
        /// Compacts the database file. sqlite-net has no call of its own for it.
        /// </summary>
        public static void Vacuum(this SQLiteConnection _db)
        {
            _db.Execute("VACUUM");
        }

        private class SaveFile
        {
            public string FileName;
            public ulong Tag;
            public SaveType Type;

            public bool StartsWith(string _text)
            {
                return FileName.StartsWith(_text, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string GetPrefix(string _fileName)
        {
            return Path.GetFileNameWithoutExtension(_fileName).ToLowerInvariant();
        }

        // Every save of the file in the backup folder whose name parses
        private static List<SaveFile> GetSaves(string _fileName)
        {
            var saves = new List<SaveFile>();
            if (!Directory.Exists(c_BACKUP_PATH))
            {
                return saves;
            }
            string prefix = GetPrefix(_fileName) + "_";
            foreach (string path in Directory.GetFiles(c_BACKUP_PATH, "*" + Path.GetExtension(_fileName)))
            {
                string name = Path.GetFileName(path);
                ulong tag;
                SaveType type;
                if (name.StartsWith(prefix) && ulong.TryParse(ParseBackupTag(name), out tag) && Enum.TryParse(Path.GetFileNameWithoutExtension(name).Split('_').Last(), out type))
                {
                    saves.Add(new SaveFile() { FileName = name, Tag = tag, Type = type });
                }
            }
            return saves;
        }
    }
}
