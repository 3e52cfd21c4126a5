using Resources;
using System;
using System.IO;
using Runtime;
using Trading;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class UpdateManagerTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vf-upd-" + Guid.NewGuid().ToString("N"));

        public UpdateManagerTests()
        {
            Directory.CreateDirectory(dir);
            NinjaTrader.Core.Globals.UserDataDir = dir + Path.DirectorySeparatorChar;
        }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        private sealed class Server : IDownloader
        {
            public string Manifest, Package;
            public int Fetches;
            public string Fetch(string product, string key, string version) { Fetches++; return Manifest; }
            public string Extract(out string error) { error = null; return "package"; }
            public void DownloadWithProgress(string packageId, string targetPath, Action<long, long> progress, Func<bool> isCancelled)
            {
                File.Copy(Package, targetPath, true);
                progress(new FileInfo(targetPath).Length, new FileInfo(targetPath).Length);
            }
        }

        private sealed class Host : IHostProcess
        {
            public string Busy = "busy";
            public bool Terminated;
            public string Mode { get { return StringResources.BsH(); } }
            public string CustomDir { get { return null; } }
            public string NtExe { get { return null; } }
            public int NtPid { get { return 0; } }
            public string ReadStdout() { return Busy; }
            public string ReadStderr() { return null; }
            public bool TryStart(string file, string arguments, out string error) { error = null; return true; }
            public void Terminate() { Terminated = true; }
        }

        private static string Q(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        // The feed: a payload naming the product, with one release note carrying size and hash
        // (the size as text: the reader's number characters are a hidden text here).
        private static string Manifest(string version, long size, string hash)
        {
            string note = "{" + Q(StringResources.aq()) + ":" + Q(version) + "," + Q(StringResources.BSq()) + ":" + Q(hash) + "," + Q(StringResources.BSr()) + ":" + Q(size.ToString()) + "}";
            string payload = "{" + Q(StringResources.aa()) + ":" + Q(StringResources.aq()) + "," + Q(StringResources.aG()) + ":" + Q(StringResources.U()) + "," + Q(StringResources.aQ()) + ":" + note + "}";
            return "{" + Q(StringResources.Z()) + ":" + Q(payload) + "}";
        }

        private UpdateManager Manager(Server server, IHostProcess host)
        {
            return new UpdateManager(server, host) { dispatcher = a => a(), strictMode = false, workDirOverride = Path.Combine(dir, "work") };
        }

        private Server ServerFor(string version, bool corrupt)
        {
            string zip = Packages.Zip(dir, Tuple.Create(StringResources.BSX(), Packages.Module(dir, version)));
            string hash = corrupt ? PackageVerifier.ComputeBytesHash(new byte[] { 1 }) : PackageVerifier.ComputeFileHash(zip);
            return new Server { Package = zip, Manifest = Manifest(version, new FileInfo(zip).Length, hash) };
        }

        [Fact]
        public void ChecksDownloadsAndVerifiesThenWaitsWhileTheHostIsBusy()
        {
            var host = new Host();
            UpdateManager manager = Manager(ServerFor("2.1.0", false), host);
            manager.BeginCheck(false);
            Assert.Equal(ScUpdPhase.Available, manager.Phase);
            Assert.Equal("2.1.0", manager.Target.Version);
            Assert.True(manager.TryStartDownload());
            Assert.Equal(ScUpdPhase.Ready, manager.Phase);
            Assert.Equal(100, manager.Percent);
            Assert.True(manager.TryInstallStaged());
            // The host says it cannot be closed yet: the package stays staged and nothing closes it.
            Assert.Equal(ScUpdPhase.WaitingSafe, manager.Phase);
            Assert.Equal("busy", manager.WaitReason);
            Assert.False(host.Terminated);
        }

        [Fact]
        public void AFailedHashEndsInErrorAndWithoutAHostNothingDownloads()
        {
            UpdateManager corrupt = Manager(ServerFor("2.1.0", true), new Host());
            corrupt.BeginCheck(false);
            Assert.True(corrupt.TryStartDownload());
            Assert.Equal(ScUpdPhase.Error, corrupt.Phase);
            Assert.False(corrupt.TryInstallStaged());

            UpdateManager hostless = Manager(ServerFor("2.1.0", false), null);
            hostless.BeginCheck(false);
            Assert.Equal(ScUpdPhase.DevInstall, hostless.Phase);
            Assert.False(hostless.TryStartDownload());
        }

        [Fact]
        public void TheTickStartsTheFirstCheckAfterItsDelayAndThenOnlyAfterTheInterval()
        {
            Server server = ServerFor("2.1.0", false);
            server.Manifest = "not json";
            UpdateManager manager = Manager(server, new Host());
            DateTime t0 = DateTime.UtcNow;
            manager.RunCheckIfDue(t0);
            manager.RunCheckIfDue(t0.AddSeconds(44));
            Assert.Equal(0, server.Fetches);
            manager.RunCheckIfDue(t0.AddSeconds(45));
            Assert.Equal(1, server.Fetches);
            Assert.Equal(ScUpdPhase.Offline, manager.Phase);
            DateTime checkedAt = manager.LastCheckUtc;
            manager.RunCheckIfDue(checkedAt.AddMinutes(14));
            Assert.Equal(1, server.Fetches);
            manager.RunCheckIfDue(checkedAt.AddMinutes(15));
            Assert.Equal(2, server.Fetches);
        }
    }
}
