/*
 * Runs xUnit tests of DeploymentTransaction against a fresh temporary parent folder whose "app"
 * target starts with old.txt holding "old". Each test stages files, drives Deploy, Commit,
 * Rollback or RecoverPending, and then checks the target's files. It also checks whether any
 * .ZentaTra-* working folders remain beside the target. The helpers compare the target against its
 * pre-install state and check that a repeated undo leaves later writes alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SelveVel {
    public sealed class DeploymentTransactionTests : IDisposable {
        // Each test has a parent folder of its own, since RecoverPending scans the target's parent.
        private readonly string parent = Path.Combine(Path.GetTempPath(), "selvevel-" + Guid.NewGuid().ToString("N"));
        private readonly string target;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from a target holding
        /// only old.txt.
        /// </summary>
        public DeploymentTransactionTests() {
            target = Path.Combine(parent, "app");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "old.txt"), "old");
        }

        public void Dispose() {
            // A recursive delete also removes any working folders a test left in the parent.
            Directory.Delete(parent, true);
        }

        private static void Stage(DeploymentTransaction transaction, string name, string text) {
            File.WriteAllText(Path.Combine(transaction.StagingDirectory, name), text);
        }

        // The staged install replaces old.txt and adds added.txt.
        private static void StageBoth(DeploymentTransaction transaction) {
            Stage(transaction, "old.txt", "new");
            Stage(transaction, "added.txt", "added");
        }

        private string Read(string name) {
            string path = Path.Combine(target, name);
            // Returns null for a missing file, so a test can assert that a file was never
            // installed.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private void AssertAsBeforeInstall() {
            Assert.Equal("old", Read("old.txt"));
            Assert.Null(Read("added.txt"));
        }

        // A second rollback or recovery must not undo what happened after the first one.
        private void AssertRepeatChangesNothing(Action repeat) {
            File.WriteAllText(Path.Combine(target, "old.txt"), "later");
            File.WriteAllText(Path.Combine(target, "added.txt"), "later");
            repeat();
            Assert.Equal("later", Read("old.txt"));
            Assert.Equal("later", Read("added.txt"));
        }

        private string[] Leftovers() {
            // Lists the working folders that the tests expect the transaction to create beside the
            // target.
            return Directory.GetDirectories(parent, ".ZentaTra-*");
        }

        [Fact]
        public void DeployAndCommitInstallsFilesAndCleansUp() {
            using (var transaction = new DeploymentTransaction(target)) {
                StageBoth(transaction);
                transaction.Deploy();
                transaction.Commit();
            }
            Assert.Equal("new", Read("old.txt"));
            Assert.Equal("added", Read("added.txt"));
            Assert.Empty(Leftovers());
        }

        [Fact]
        public void EmptyStagedFileRefusesWholeInstall() {
            using (var transaction = new DeploymentTransaction(target)) {
                Stage(transaction, "old.txt", "new");
                Stage(transaction, "empty.txt", "");
                // A zero-length staged file makes Deploy throw before the target changes, so the
                // next lines expect old.txt unchanged and empty.txt absent.
                Assert.Throws<IOException>(() => transaction.Deploy());
            }
            Assert.Equal("old", Read("old.txt"));
            Assert.Single(Directory.GetFiles(target));
        }

        [Fact]
        public void RollbackRestoresTargetOnce() {
            using (var transaction = new DeploymentTransaction(target)) {
                StageBoth(transaction);
                transaction.Deploy();
                transaction.Rollback();
                AssertAsBeforeInstall();
                // This second rollback must keep the "later" contents written after the first
                // rollback.
                AssertRepeatChangesNothing(transaction.Rollback);
            }
            Assert.Empty(Leftovers());
        }

        [Fact]
        public void RecoverPendingUndoesInterruptedInstallOnce() {
            var seen = new List<int>();
            using (var transaction = new DeploymentTransaction(target)) {
                StageBoth(transaction);
                // The hook sees index 0 and then index 1, where it throws, so the install stops
                // partway to simulate a crash.
                transaction.BeforeReplace = index => {
                    seen.Add(index);
                    if (index == 1) {
                        throw new IOException("crash");
                    }
                };
                Assert.Throws<IOException>(() => transaction.Deploy());
            }
            Assert.Equal(new[] { 0, 1 }, seen);
            Assert.Equal(2, Leftovers().Length);
            DeploymentTransaction.RecoverPending(target);
            AssertAsBeforeInstall();
            Assert.Empty(Leftovers());
            AssertRepeatChangesNothing(() => DeploymentTransaction.RecoverPending(target));
        }

        [Fact]
        public void RecoverPendingChecksJournal() {
            // A backup folder is built by hand: the journal's first line names a target, and each
            // "+name" line after it lists one file.
            string backup = Path.Combine(parent, ".ZentaTra-backup-test");
            string journal = Path.Combine(backup, "journal");
            Directory.CreateDirectory(backup);
            File.WriteAllText(Path.Combine(backup, "old.txt"), "saved");
            // A journal of another target is left alone.
            File.WriteAllText(journal, Path.Combine(parent, "other") + "\n+old.txt\n");
            DeploymentTransaction.RecoverPending(target);
            Assert.Equal("old", Read("old.txt"));
            // No "complete" marker is written when the journal names another target.
            Assert.False(File.Exists(Path.Combine(backup, "complete")));
            // A path outside the target and a line too short are refused.
            File.WriteAllText(journal, target + "\n+../x\n");
            // The path "../x" leaves the target folder, so recovery throws instead of writing
            // outside the target.
            Assert.Throws<IOException>(() => DeploymentTransaction.RecoverPending(target));
            File.WriteAllText(journal, target + "\n+\n");
            // A bare "+" names no file and is refused as a line that is too short.
            Assert.Throws<IOException>(() => DeploymentTransaction.RecoverPending(target));
        }
    }
}
