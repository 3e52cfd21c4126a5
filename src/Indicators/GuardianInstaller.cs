/*
 * Installs an assembly, carried as base64 text, into a folder under NinjaTrader's user data
 * directory, once per process and off the calling thread. StartInstallInBackground waits 8 s on a
 * pool thread and then runs InstallGuardianAssembly. That method stops when a pending file over
 * 4096 bytes exists, the target folder is missing, the payload hash differs, or the installed
 * version is equal or newer. Otherwise it writes and re-verifies a temporary copy, moves the old
 * assembly to a timestamped backup and moves the new one into place. GuardedItem and
 * GuardedItemGroup are plain holders of named items with a lookup by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Resources;
using VelneFenLib.Auto;

namespace Indicators
{
    public static class GuardianInstaller
    {
        public const string GuardianAssemblyName = "TalsaTecGuardian.dll";

        /// <summary>
        /// Set to 1 by the first StartInstallInBackground call and never reset, so later calls
        /// return at once, even after a failure.
        /// </summary>
        private static int _checkBusy;

        /// <summary>Instala en segundo plano, una sola vez. onReady se llama desde un
        /// hilo del ThreadPool.</summary>
        public static void StartInstallInBackground(Action<string> onReady)
        {
            // Interlocked.Exchange makes the check and the set a single atomic step, so concurrent
            // callers queue at most one job.
            if (Interlocked.Exchange(ref _checkBusy, 1) == 1) return;
            ThreadPool.QueueUserWorkItem(delegate (object unused)
            {
                try { Thread.Sleep(8000); } catch { }
                try
                {
                    string result = InstallGuardianAssembly(NinjaTrader.Core.Globals.UserDataDir, Convert.FromBase64String(StringResources.GetCachedText306()), StringResources.GetCachedText307(), new Version(StringResources.GetCachedText308()));
                    // onReady runs only for the success status and the error status. The
                    // pending-file and already-up-to-date outcomes do not call it.
                    if (onReady != null && (InstallStatus == StringResources.bVU() || InstallStatus == StringResources.yC()))
                        onReady(StringResources.GetCachedText309() + result);
                }
                catch (Exception ex) { InstallStatus = StringResources.yC(); InstallMessage = ex.Message; }
            });
        }

        /// <summary>
        /// Produces a lowercase hex digest with BitConverter's separator removed. The comparisons
        /// below are exact, so the expected hash must also be lowercase.
        /// </summary>
        private static string ShaHex(byte[] b)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(b)).Replace(StringResources.Ba(), StringResources.B()).ToLowerInvariant();
        }

        /// <summary>Logica pura de aplicacion (sin red). Valida hash y version;
        /// resguarda la anterior; escribe la nueva.</summary>
        public static string InstallGuardianAssembly(string userDataDir, byte[] bytes, string sha256Hex, Version addonVer)
        {
            try
            {
                string dir = Path.Combine(userDataDir, StringResources.bVL(), StringResources.bVl());
                string dest = Path.Combine(dir, StringResources.bVM());
                string pending = Path.Combine(dir, StringResources.bVm(), StringResources.bVN());
                // A pending file larger than 4096 bytes blocks this install before anything is
                // written.
                if (File.Exists(pending) && new FileInfo(pending).Length > 4096)
                {
                    InstallStatus = StringResources.bVn();
                    return InstallMessage = StringResources.bVO();
                }
                if (!Directory.Exists(dir))
                {
                    InstallStatus = StringResources.yC();
                    return InstallMessage = StringResources.bVo() + dir;
                }
                // The payload is checked against the expected hash before anything touches the
                // disk.
                if (bytes == null || bytes.Length == 0 || ShaHex(bytes) != sha256Hex)
                {
                    InstallStatus = StringResources.yC();
                    return InstallMessage = StringResources.bVP();
                }
                Version current = null;
                if (File.Exists(dest))
                {
                    try { current = AssemblyName.GetAssemblyName(dest).Version; } catch { current = null; }
                }
                if (current != null && current >= addonVer)
                {
                    InstallStatus = StringResources.bVp();
                    return InstallMessage = StringResources.bVQ() + current + StringResources.bVq();
                }
                string pendingTest = dest + StringResources.bVR();
                File.WriteAllBytes(pendingTest, bytes);
                // Re-reading the written bytes confirms that what reached the disk matches the
                // hash.
                if (ShaHex(File.ReadAllBytes(pendingTest)) != sha256Hex)
                {
                    try { File.Delete(pendingTest); } catch { }
                    InstallStatus = StringResources.yC();
                    return InstallMessage = StringResources.bVr();
                }

                if (File.Exists(dest))
                {
                    string backupDir = Path.Combine(userDataDir, StringResources.afg(), StringResources.sz(), StringResources.Bsb(), StringResources.bVS());
                    Directory.CreateDirectory(backupDir);
                    string anteriorBak = Path.Combine(backupDir, StringResources.bVs() + (current != null ? current.ToString() : StringResources.cm()) + StringResources.Bb() + DateTime.Now.ToString(StringResources.aeZ()) + StringResources.bVT());
                    // If moving into the backup folder fails, the old file is renamed beside the
                    // target instead. If that also fails, the outer catch reports the error.
                    try { File.Move(dest, anteriorBak); }
                    catch
                    {
                        string anteriorNext = dest + StringResources.bVt() + DateTime.Now.ToString(StringResources.abf());
                        File.Move(dest, anteriorNext);
                    }
                }
                File.Move(pendingTest, dest);
                InstallStatus = StringResources.bVU();
                string snAplicado = StringResources.bVQ() + addonVer + StringResources.bVu() + (current != null ? StringResources.bVV() + current + StringResources.aN() : StringResources.B()) + StringResources.bVv();
                InstallMessage = snAplicado;
                return snAplicado;
            }
            catch (Exception ex)
            {
                InstallStatus = StringResources.yC();
                return InstallMessage = ex.Message;
            }
        }

        /// <summary>
        /// Marked volatile so that values written on the pool thread are seen by threads that read
        /// them.
        /// </summary>
        public static volatile string InstallStatus = StringResources.bVW();
        public static volatile string InstallMessage = StringResources.B();
    }

    public sealed class GuardedItem
    {
        public string Name;
        public string Source;
        public ScUsPk Kind;
        public object Payload;
        public string[] Options;
        public string Description = StringResources.B();

        /// <summary>
        /// A null description becomes the default string, and null options become an empty array.
        /// </summary>
        public GuardedItem(string name, string source, ScUsPk kind, object payload, string description, params string[] options)
        {
            Name = name;
            Source = source;
            Kind = kind;
            Payload = payload;
            Description = description ?? StringResources.B();
            Options = options ?? new string[0];
        }
    }

    public sealed class GuardedItemGroup
    {
        public string Id;
        public string Title;
        public string Group;
        public string Note;
        public readonly List<GuardedItem> Items = new List<GuardedItem>();

        public GuardedItemGroup(string id, string title, string group, string note, params GuardedItem[] items)
        {
            Id = id;
            Title = title;
            Group = group;
            Note = note;
            Items.AddRange(items);
        }

        public GuardedItem FindItem(string name)
        {
            // Exact ordinal name match; returns the first matching item, or null if none matches.
            return Items.Find(item => item.Name == name);
        }
    }
}
