/*
 * Installs the files placed in StagingDirectory into a destination folder so that an interrupted
 * or failed install can be undone. Deploy saves a copy of each file it overwrites into a sibling
 * backup folder. It also appends a durable journal entry there before each destination file
 * changes. Rollback undoes the applied files in reverse order. RecoverPending replays any
 * unfinished journal found beside the target when a later run starts. A "complete" marker, written
 * by Commit, Rollback or recovery, tells RecoverPending that a backup needs no undo.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace SelveVel {
    internal sealed class DeploymentTransaction : IDisposable {
        private readonly string target;
        private readonly string backup;
        private readonly List<string> applied = new List<string>();
        /// <summary>
        /// Names whose earlier version was saved in the backup folder, compared without case;
        /// Rollback restores these and deletes every other applied name.
        /// </summary>
        private readonly HashSet<string> replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool completed;
        /// <summary>
        /// Called with the index of the entry just journaled (0 for the first file), after its
        /// backup is flushed but before the destination changes.
        /// </summary>
        internal Action<int> BeforeReplace { get; set; }

        public string StagingDirectory { get; private set; }

        public DeploymentTransaction(string destination) {
            target = Path.GetFullPath(destination);
            string parent = Path.GetDirectoryName(target);
            string id = Guid.NewGuid().ToString("N");
            // Staging and backup share one random id and sit beside the target, so recovery can
            // find the backup by pattern and derive the staging name from it.
            StagingDirectory = Path.Combine(parent, ".ZentaTra-stage-" + id);
            backup = Path.Combine(parent, ".ZentaTra-backup-" + id);
            Directory.CreateDirectory(StagingDirectory);
            Directory.CreateDirectory(backup);
        }

        public void Deploy() {
            Directory.CreateDirectory(target);
            // The first journal line holds the full target path, and RecoverPending skips journals
            // naming another folder; Create mode discards any earlier content.
            DurableText(Path.Combine(backup, "journal"), target + Environment.NewLine, false);
            // Every component is checked for zero length before any file is touched, so a single
            // empty file aborts with the target unchanged.
            foreach (string source in Directory.GetFiles(StagingDirectory)) {
                string name = Path.GetFileName(source);
                if (new FileInfo(source).Length == 0) {
                    throw new IOException("Пустой компонент установки: " + name);
                }
            }
            foreach (string source in Directory.GetFiles(StagingDirectory)) {
                string name = Path.GetFileName(source);
                string destination = Path.Combine(target, name);
                // The temporary copy sits in the target folder, so the final Move or Replace is a
                // rename within the same folder; the leading dot and random id keep it from
                // clashing with real names.
                string temporary = Path.Combine(target, "." + name + "." + Guid.NewGuid().ToString("N") + ".tmp");
                try {
                    File.Copy(source, temporary, false);
                    using (var file = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                        file.Flush(true);
                    }
                    bool existed = File.Exists(destination);
                    if (existed) {
                        File.Copy(destination, Path.Combine(backup, name), false);
                        using (var saved = new FileStream(Path.Combine(backup, name), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                            saved.Flush(true);
                        }
                        replaced.Add(name);
                    }
                    // The entry is made durable before the destination changes, so a crash at any
                    // later point can still be undone. '+' means a backup copy exists, and '-'
                    // means a new file that undo deletes.
                    DurableText(Path.Combine(backup, "journal"), (existed ? "+" : "-") + name + Environment.NewLine, true);
                    applied.Add(name);
                    if (BeforeReplace != null) {
                        BeforeReplace(applied.Count - 1);
                    }
                    if (existed) {
                        File.Replace(temporary, destination, null);
                    } else {
                        File.Move(temporary, destination);
                    }
                } finally {
                    // A successful Replace or Move consumes the temporary file, so this only
                    // removes it after a failure.
                    if (File.Exists(temporary)) {
                        File.Delete(temporary);
                    }
                }
            }
        }

        public void Rollback() {
            // Each entry is removed as it is undone, so a retry after a partial failure skips
            // finished files, and the emptied list lets Dispose delete the folders.
            for (int i = applied.Count - 1; i >= 0; i--) {
                string name = applied[i];
                string destination = Path.Combine(target, name);
                if (replaced.Contains(name)) {
                    RestoreFile(Path.Combine(backup, name), destination);
                } else if (File.Exists(destination)) {
                    File.Delete(destination);
                }
                applied.RemoveAt(i);
            }
            // This marker makes RecoverPending ignore the backup.
            DurableText(Path.Combine(backup, "complete"), "rolled back", false);
        }

        private static void RestoreFile(string saved, string destination) {
            // The backup is copied rather than moved, so it stays available if restoring fails and
            // is tried again.
            string restored = destination + "." + Guid.NewGuid().ToString("N") + ".restore";
            try {
                File.Copy(saved, restored, false);
                if (File.Exists(destination)) {
                    File.Replace(restored, destination, null);
                } else {
                    File.Move(restored, destination);
                }
            } finally {
                if (File.Exists(restored)) {
                    File.Delete(restored);
                }
            }
        }

        private static void DurableText(string path, string text, bool append) {
            // Flush(true) forces the bytes to disk before returning, which is what makes journal
            // entries and markers survive a crash.
            using (var stream = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read)) {
                byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        public static void RecoverPending(string destination) {
            string target = Path.GetFullPath(destination);
            string parent = Path.GetDirectoryName(target);
            foreach (string backup in Directory.GetDirectories(parent, ".ZentaTra-backup-*")) {
                string journal = Path.Combine(backup, "journal");
                if (!File.Exists(journal) || File.Exists(Path.Combine(backup, "complete"))) {
                    continue;
                }
                var lines = File.ReadAllLines(journal);
                if (lines.Length == 0 || !string.Equals(lines[0], target, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                // Entries are undone newest first; index 0 is the target path and is skipped.
                for (int i = lines.Length - 1; i >= 1; i--) {
                    string line = lines[i];
                    if (line.Length < 2) {
                        throw new IOException("Повреждён журнал восстановления.");
                    }
                    string name = line.Substring(1);
                    // Only a bare file name with a '+' or '-' prefix is accepted, so an entry
                    // cannot point outside the target folder.
                    if (Path.GetFileName(name) != name || name == "." || name == ".." || (line[0] != '+' && line[0] != '-')) {
                        throw new IOException("Недопустимый путь восстановления.");
                    }
                    string filePath = Path.Combine(target, name);
                    if (line[0] == '+') {
                        RestoreFile(Path.Combine(backup, name), filePath);
                    } else if (File.Exists(filePath)) {
                        File.Delete(filePath);
                    }
                }
                DurableText(Path.Combine(backup, "complete"), "recovered", false);
                // Once recovered, the backup and its matching staging folder are removed so they do
                // not pile up. The journal goes first, so a crash while deleting cannot replay it.
                string staging = Path.Combine(parent, ".ZentaTra-stage-" + Path.GetFileName(backup).Substring(".ZentaTra-backup-".Length));
                if (Directory.Exists(staging)) {
                    Directory.Delete(staging, true);
                }
                File.Delete(journal);
                Directory.Delete(backup, true);
            }
        }

        public void Commit() {
            DurableText(Path.Combine(backup, "complete"), "committed", false);
            completed = true;
        }

        public void Dispose() {
            // A deployment that applied files but was neither committed nor rolled back keeps its
            // staging and backup folders, so RecoverPending can undo it later.
            if (!completed && applied.Count > 0) {
                return;
            }
            if (Directory.Exists(StagingDirectory)) {
                Directory.Delete(StagingDirectory, true);
            }
            if (Directory.Exists(backup)) {
                Directory.Delete(backup, true);
            }
        }
    }
}
