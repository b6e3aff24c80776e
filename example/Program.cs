/*
 * Copies every file named after the first argument into a transaction's staging folder, then
 * deploys them into the target folder named by the first argument, printing a progress line before
 * each replacement, and commits. A failed deploy is rolled back and the program exits with 1. Too
 * few arguments exit with 2, and success prints the file count and the full target path.
 */
using System;
using System.IO;

namespace SelveVel {
    internal static class Program {
        private static int Main(string[] args) {
            if (args.Length < 2) {
                Console.Error.WriteLine("Использование: dotnet run --project example -- <папка назначения> <файл>...");
                return 2;
            }
            string target = args[0];
            // An install that a crash left half done beside the target is undone before anything
            // else.
            DeploymentTransaction.RecoverPending(target);
            using (var transaction = new DeploymentTransaction(target)) {
                for (int i = 1; i < args.Length; i++) {
                    // Path.GetFileName drops the source folders, so two sources with the same file
                    // name collide in staging and File.Copy throws before any deploy starts.
                    File.Copy(args[i], Path.Combine(transaction.StagingDirectory, Path.GetFileName(args[i])));
                }
                // The index is zero-based and args[0] is the target, so with three files the
                // second one is reported as 2 of 3.
                transaction.BeforeReplace = index => Console.WriteLine("Устанавливается файл " + (index + 1) + " из " + (args.Length - 1));
                try {
                    transaction.Deploy();
                } catch (Exception e) {
                    transaction.Rollback();
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
                transaction.Commit();
            }
            Console.WriteLine("Установлено файлов: " + (args.Length - 1) + " в папку " + Path.GetFullPath(target));
            return 0;
        }
    }
}
