/*
 * Runs one update cycle as a small state machine. It checks for a newer version on a timer or on
 * request, downloads and verifies the package into a work folder, then launches a helper installer
 * through the host and asks the host to terminate. Each public entry point takes syncRoot, checks
 * the current phase, sets busy and snapshots what the worker needs, then releases the lock before
 * handing a worker to dispatcher. By default dispatcher queues the worker on the thread pool.
 * Workers report through SetPhase and Fail and clear busy in their finally blocks. Every visible
 * change increments seq so a polling UI knows when to re-read the getters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using AccountsView;
using App.Protection;
using Licensing;
using Resources;
using Runtime;
using VelneFenLib;

namespace Trading
{
    /// <summary>
    /// The shared instance is reached through Instance; a host can build its own with a real
    /// downloader and host process and assign it there.
    /// </summary>
    public sealed class UpdateManager
    {
        /// <summary>
        /// Lock for every private mutable field below. The UI getters and the workers take this
        /// same object, so it is held only for field reads and writes, never across file or network
        /// work.
        /// </summary>
        public readonly object syncRoot;
        /// <summary>
        /// Provides the manifest text (Fetch), the package URL (Extract) and the transfer itself
        /// (DownloadWithProgress). It is called from worker threads outside the lock.
        /// </summary>
        public IDownloader source;
        /// <summary>
        /// Null in the default Instance, which makes AutoUpdatable false and so blocks downloads
        /// and installs; BuildReport skips it when null. InstallStaged uses it directly, relying on
        /// TryInstallStaged having required AutoUpdatable.
        /// </summary>
        public IHostProcess channel;
        /// <summary>
        /// Sent to Fetch, compared with the offered note's version in RunCheck, and written into
        /// the install arguments file.
        /// </summary>
        public string installedVersion;
        public string platform;
        /// <summary>
        /// Runs every worker: check, download, install, reset and result reading. It defaults to
        /// QueueOnPool; a synchronous runner here would make the Begin/Try methods do their work on
        /// the caller's thread before returning, which is possible because they release the lock
        /// before dispatching.
        /// </summary>
        public Action<Action> dispatcher;
        /// <summary>
        /// Passed straight to UpdateChecker.CheckForUpdate on each check.
        /// </summary>
        public bool strictMode;
        /// <summary>
        /// Measured from the first RunCheckIfDue tick, not from construction.
        /// </summary>
        public TimeSpan firstCheckDelay;
        /// <summary>
        /// Measured from lastCheck, which BeginCheck sets for both manual and automatic checks.
        /// </summary>
        public TimeSpan recheckInterval;
        /// <summary>
        /// Throttles only manual checks, measured between accepted manual requests.
        /// </summary>
        public TimeSpan minRetryGap;
        /// <summary>
        /// Used as the work folder when non-empty; otherwise WorkPath derives one.
        /// </summary>
        public string workDirOverride;
        /// <summary>
        /// Written mostly through SetPhase so that message and seq change together with it.
        /// </summary>
        private ScUpdPhase phase;
        /// <summary>
        /// 0 to 100 while downloading; -1 means unknown, and is also set after a failure or cancel.
        /// </summary>
        private int percent;
        private string message;
        private string lastError;
        /// <summary>
        /// Summary text built by ReadInstallResult from the previous install's result file; empty
        /// until one has been read.
        /// </summary>
        private string lastResult;
        /// <summary>
        /// Holds only manifest entries whose IsLatest was true; other entries leave the previous
        /// value in place.
        /// </summary>
        private ReleaseEntry info;
        /// <summary>
        /// The newer note being offered. RunCheck clears it when up to date or when the local
        /// version is newer. It survives Error so the download can be retried.
        /// </summary>
        private ChangeNote target;
        /// <summary>
        /// Path of the verified package from PackageVerifier. It is set only after a successful
        /// verify and cleared by DiscardStaged.
        /// </summary>
        private string stagedPath;
        /// <summary>
        /// Text the host returned from ReadStdout when it declined an install; cleared once the
        /// installer has started.
        /// </summary>
        private string waitReason;
        /// <summary>
        /// True from TryStartDownload until the source yields a URL; Step reports 1 while it is set
        /// and 2 afterwards.
        /// </summary>
        private bool resolvingSource;
        /// <summary>
        /// MinValue means no tick yet; the first RunCheckIfDue call stores its time here.
        /// </summary>
        private DateTime firstTick;
        private DateTime lastCheck;
        /// <summary>
        /// Updated only by accepted manual checks, so automatic checks never push back a manual
        /// one.
        /// </summary>
        private DateTime lastManualCheck;
        /// <summary>
        /// Claimed under the lock by the method that queues a worker and released in that worker's
        /// finally block, so at most one tracked worker runs at a time.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Reset by TryStartDownload so an earlier cancel cannot stop the next download.
        /// </summary>
        private bool cancelRequested;
        /// <summary>
        /// Change counter; pollers compare it with the value they last saw to decide whether to
        /// redraw.
        /// </summary>
        private long seq;
        public int checkCount;
        public int downloadCount;
        public int installCount;
        /// <summary>
        /// Built once on first construction and reused by later instances.
        /// </summary>
        private static Action<Action> defaultDispatcher;

        /// <summary>
        /// Each getter here takes the lock on its own, so Target, Phase, Step and Percent can come
        /// from slightly different moments; callers that need a stable view can re-read when Seq
        /// moves. When ExpiryCalculator reports a non-empty status, that text replaces the phase
        /// text in every phase except Installing and Error.
        /// </summary>
        public string BannerText
        {
            get
            {
                ChangeNote x = this.Target;
                string text = ((x != null) ? VersionParser.NormalizeVersion(x.Version) : StringResources.B());
                string text2 = ExpiryCalculator.GetStatusText();
                if (text2.Length > 0 && this.Phase != ScUpdPhase.Installing && this.Phase != ScUpdPhase.Error)
                {
                    return StringResources.Bsc() + text2 + text;
                }
                switch (this.Phase)
                {
                case ScUpdPhase.Available:
                    return StringResources.BsD() + text;
                case ScUpdPhase.Downloading:
                {
                    int num = this.Percent;
                    // Step 1 means the URL is still being resolved, so the version is shown
                    // instead of a number. Otherwise a percent of 42 becomes "42" plus the suffix,
                    // and -1 shows the fallback text.
                    return ((this.Step == 1) ? (StringResources.BsE() + text) : (StringResources.Bsd() + ((num >= 0) ? (num.ToString() + StringResources.aWJ()) : StringResources.Bpi())));
                }
                case ScUpdPhase.Verifying:
                    return StringResources.Bse() + text;
                case ScUpdPhase.Ready:
                    return StringResources.BsF() + text;
                case ScUpdPhase.WaitingSafe:
                    return StringResources.Bsf() + text;
                case ScUpdPhase.Installing:
                    return StringResources.BsG() + text;
                case ScUpdPhase.Error:
                    return StringResources.Bsg();
                default:
                    return StringResources.B();
                }
            }
        }

        /// <summary>
        /// Read without syncRoot; it depends only on channel and the host's Mode, so auto-update is
        /// off whenever no host is attached.
        /// </summary>
        public bool AutoUpdatable
        {
            get
            {
                IHostProcess host = this.channel;
                return host != null && host.Mode == StringResources.BsH();
            }
        }

        /// <summary>
        /// Does not claim busy, so the result file can be read while a check or download is
        /// running.
        /// </summary>
        public void ReadStatusInBackground()
        {
            this.dispatcher(new Action(this.ReadInstallResult));
        }

        /// <summary>Discard the staging folders (no longer reusable after a failed install or newer check).</summary>
        public void DeleteStaleFiles(bool keepResults)
        {
            // Staging folders from earlier runs. Each one is deleted in its own try block, so a
            // locked file in one folder does not stop the others from being removed.
            string[] folders = new string[]
            {
                StringResources.Bsh(),
                StringResources.BsI(),
                StringResources.Bsi()
            };
            for (int i = 0; i < folders.Length; i++)
            {
                try
                {
                    string path = this.WorkPath(folders[i]);
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
                catch
                {
                }
            }
            // The results folder is removed only on request; every call in this class passes true,
            // so an install result survives until ReadInstallResult consumes it.
            if (!keepResults)
            {
                try
                {
                    string path2 = this.WorkPath(StringResources.BsJ());
                    if (Directory.Exists(path2))
                    {
                        Directory.Delete(path2, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>Cheap, non-blocking tick; starts a check when one is due.</summary>
        public void RunCheckIfDue(DateTime now)
        {
            // The due-decision is made under the lock, but BeginCheck runs after the lock is
            // released and repeats its own busy and phase checks.
            bool flag = false;
            object obj = this.syncRoot;
            bool flag3;
            try
            {
                System.Threading.Monitor.Enter(obj, ref flag);
                // lastCheck is set from DateTime.UtcNow, so callers pass UTC time here for the
                // interval comparison to line up.
                if (this.firstTick == DateTime.MinValue)
                {
                    this.firstTick = now;
                }
                // A check is due only when no worker runs and the phase is a resting one. Example
                // with a 45-second delay: the first tick at T records firstTick, a tick at T+30 s
                // does nothing, and a tick at T+46 s starts a check. Later checks come 15 minutes
                // after lastCheck.
                flag3 = (!this.busy && (this.phase == ScUpdPhase.Idle || this.phase == ScUpdPhase.Success || this.phase == ScUpdPhase.UpToDate || this.phase == ScUpdPhase.Available || this.phase == ScUpdPhase.LocalNewer || this.phase == ScUpdPhase.Offline || this.phase == ScUpdPhase.DevInstall) && ((this.lastCheck == DateTime.MinValue) ? (now - this.firstTick >= this.firstCheckDelay) : (now - this.lastCheck >= this.recheckInterval)));
            }
            finally
            {
                if (flag)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
            if (flag3)
            {
                this.BeginCheck(false);
            }
        }

        /// <summary>Start a background version check. A manual request is held back
        /// by the short retry gap.</summary>
        public void BeginCheck(bool manual)
        {
            bool flag = false;
            object obj = this.syncRoot;
            try
            {
                System.Threading.Monitor.Enter(obj, ref flag);
                // A second request while a check or job is running is dropped, not queued.
                if (this.busy)
                {
                    return;
                }
                // A check is refused once a package is downloading, staged or installing, so
                // target cannot be replaced under a running job.
                if (this.phase == ScUpdPhase.Downloading || this.phase == ScUpdPhase.Verifying || this.phase == ScUpdPhase.Ready || this.phase == ScUpdPhase.WaitingSafe || this.phase == ScUpdPhase.Installing)
                {
                    return;
                }
                DateTime utcNow = DateTime.UtcNow;
                // Example: after a manual check at 12:00:00, one at 12:00:05 is ignored and one at
                // 12:00:11 is accepted with the default 10-second gap. Automatic checks skip this
                // test.
                if (manual && utcNow - this.lastManualCheck < this.minRetryGap)
                {
                    return;
                }
                if (manual)
                {
                    this.lastManualCheck = utcNow;
                }
                // RunCheck clears busy in its finally block, so the flag is released even if the
                // fetch throws.
                this.busy = true;
                this.lastCheck = utcNow;
                this.phase = ScUpdPhase.Checking;
                this.message = StringResources.Bsj();
                this.seq += 1L;
                this.checkCount++;
            }
            finally
            {
                if (flag)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
            // Dispatched after the lock is released so a synchronous dispatcher cannot re-enter
            // while the lock is held.
            this.dispatcher(new Action(this.RunCheck));
        }

        /// <summary>User accepted the available update: start the download.</summary>
        public bool TryStartDownload()
        {
            // The job carries its own copy of the target, so the worker downloads the note chosen
            // here even if target changes later.
            DownloadAndStageJob job = new DownloadAndStageJob();
            job.owner = this;
            bool flag = false;
            object obj = this.syncRoot;
            bool result;
            try
            {
                System.Threading.Monitor.Enter(obj, ref flag);
                // Allowed from Available, or from Error when a target is still known, which is the
                // retry path after a failed download or verify.
                if (this.busy || (this.phase != ScUpdPhase.Available && (this.phase != ScUpdPhase.Error || this.target == null)))
                {
                    result = false;
                }
                else if (!this.AutoUpdatable)
                {
                    result = false;
                }
                else
                {
                    // Checked again because target can be null even in Available if the state was
                    // set outside RunCheck, such as after a discard.
                    job.release = this.target;
                    if (job.release == null)
                    {
                        result = false;
                    }
                    else
                    {
                        this.busy = true;
                        this.cancelRequested = false;
                        // Progress starts at 0 rather than -1, so the banner shows a number once
                        // Step leaves 1.
                        this.percent = 0;
                        this.lastError = StringResources.B();
                        this.phase = ScUpdPhase.Downloading;
                        this.message = StringResources.BsK();
                        // Makes Step report 1 until DownloadAndStage has resolved the package URL.
                        this.resolvingSource = true;
                        this.seq += 1L;
                        this.downloadCount++;
                        result = true;
                    }
                }
            }
            finally
            {
                if (flag)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
            // The result is true only when the worker was actually queued; the caller can use
            // false to keep its button enabled.
            if (result)
            {
                this.dispatcher(new Action(job.DownloadAndStage));
            }
            return result;
        }

        /// <summary>
        /// Records the error and a -1 percent, then switches to Error in a second locked step, so
        /// readers may see the new error text just before the phase changes.
        /// </summary>
        private void Fail(string error)
        {
            bool flag = false;
            object obj = this.syncRoot;
            try
            {
                System.Threading.Monitor.Enter(obj, ref flag);
                this.lastError = error;
                this.percent = -1;
            }
            finally
            {
                if (flag)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
            this.SetPhase(ScUpdPhase.Error, error);
        }

        /// <summary>Ask the download task to stop at the next read.</summary>
        public void CancelDownload()
        {
            // Only sets a flag. The download observes it through IsCancelRequested and rechecks it
            // after the transfer returns; outside Downloading the call does nothing, including
            // during Verifying.
            bool flag = false;
            object obj = this.syncRoot;
            try
            {
                System.Threading.Monitor.Enter(obj, ref flag);
                if (this.phase == ScUpdPhase.Downloading)
                {
                    this.cancelRequested = true;
                    this.message = StringResources.Bsk();
                    this.seq += 1L;
                }
            }
            finally
            {
                if (flag)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
        }

        /// <summary>Drops the staged package and returns to the available state in the background.</summary>
        public void DiscardStaged()
        {
            bool flag = false;
            object obj = this.syncRoot;
            try
            {
                System.Threading.Monitor.Enter(obj, ref flag);
                // Accepted only from Ready or WaitingSafe while idle, the same states
                // TryInstallStaged accepts.
                if (this.busy || (this.phase != ScUpdPhase.Ready && this.phase != ScUpdPhase.WaitingSafe))
                {
                    return;
                }
                // Cleared at once under the lock, so TryInstallStaged refuses immediately even
                // before the folders are deleted.
                this.stagedPath = null;
                this.waitReason = StringResources.B();
                this.busy = true;
                this.seq += 1L;
            }
            finally
            {
                if (flag)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
            // The worker deletes the staging folders and clears busy, which is set here.
            this.dispatcher(new Action(this.ResetToAvailable));
        }

        /// <summary>
        /// Builds a text report of the target version plus whatever the host wrote to stderr. A
        /// null channel, a null result or a throwing read all yield empty stderr text, and the
        /// stderr section is added only when that text is non-empty.
        /// </summary>
        public string BuildReport()
        {
            ChangeNote x = this.Target;
            string text = StringResources.B();
            try
            {
                if (this.channel != null)
                {
                    text = (this.channel.ReadStderr() ?? StringResources.B());
                }
            }
            catch
            {
            }
            return StringResources.BsL() + ((x != null) ? VersionParser.NormalizeVersion(x.Version) : StringResources.B()) + StringResources.Bsl() + ((text.Length > 0) ? (StringResources.BsM() + text) : StringResources.B()) + StringResources.Bsm();
        }

        public static readonly string[] entryNames = new string[]
        {
            StringResources.BTd(),
            StringResources.BTE(),
            StringResources.BTe(),
            StringResources.BTF(),
            StringResources.BTf()
        };

        /// <summary>
        /// Hands the staged package to the install worker. WaitingSafe is accepted so the user can
        /// retry after the host has declined once.
        /// </summary>
        public bool TryInstallStaged()
        {
            InstallStagedJob job = new InstallStagedJob();
            job.owner = this;
            bool flag = false;
            object obj = this.syncRoot;
            bool result;
            try
            {
                System.Threading.Monitor.Enter(obj, ref flag);
                // stagedPath and AutoUpdatable are checked here because the worker uses both
                // without checking them again.
                if (this.busy || (this.phase != ScUpdPhase.Ready && this.phase != ScUpdPhase.WaitingSafe) || this.stagedPath == null || !this.AutoUpdatable)
                {
                    result = false;
                }
                else
                {
                    // The job keeps its own copies of the note and the staged path, so
                    // DiscardStaged after dispatch cannot change what it installs.
                    job.release = this.target;
                    job.stagedFile = this.stagedPath;
                    this.busy = true;
                    this.seq += 1L;
                    result = true;
                }
            }
            finally
            {
                if (flag)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
            if (result)
            {
                this.dispatcher(new Action(job.InstallStaged));
            }
            return result;
        }

        /// <summary>
        /// Adapts an Action to the pool's WaitCallback through ActionRunner; the queued state
        /// object is ignored.
        /// </summary>
        private static void QueueOnPool(Action action)
        {
            ActionRunner runner = new ActionRunner();
            runner.action = action;
            ThreadPool.QueueUserWorkItem(new WaitCallback(runner.Run));
        }

        // Reads the result file left by the last install run.
        private void ReadInstallResult()
        {
            string file;
            string[] lines;
            Dictionary<string, string> dictionary;
            bool flag;
            object obj = this.syncRoot;
            try
            {
                file = this.WorkPath(StringResources.BsN());
                // A missing file means there is nothing to report, so the method goes straight to
                // cleanup.
                if (File.Exists(file))
                {
                    lines = File.ReadAllLines(file, Encoding.UTF8);
                    dictionary = new Dictionary<string, string>();
                    foreach (string text in lines)
                    {
                        // Splits at the first '=' only, so "a=b=c" gives key "a" and value "b=c".
                        // Lines with no '=' or starting with '=' are skipped, and a repeated key
                        // keeps its last value.
                        int num = text.IndexOf('=');
                        if (num > 0)
                        {
                            dictionary[text.Substring(0, num)] = text.Substring(num + 1);
                        }
                    }
                    string text2;
                    dictionary.TryGetValue(StringResources.kE(), out text2);
                    string gv;
                    dictionary.TryGetValue(StringResources.aq(), out gv);
                    string wv;
                    dictionary.TryGetValue(StringResources.Bsn(), out wv);
                    string text3;
                    dictionary.TryGetValue(StringResources.Xa(), out text3);
                    string ex;
                    dictionary.TryGetValue(StringResources.BsO(), out ex);
                    // Builds one summary line. The success marker selects the success text;
                    // otherwise it reports the failure, adds the second version only when the
                    // extra flag equals the marker, and appends the detail value when present.
                    string text4 = (text2 == StringResources.Br()) ? (StringResources.Bsq() + VersionParser.NormalizeVersion(gv) + StringResources.BsR()) : (StringResources.Bso() + VersionParser.NormalizeVersion(gv) + ((ex == StringResources.Br()) ? (StringResources.Bsp() + VersionParser.NormalizeVersion(wv) + StringResources.F()) : StringResources.BsP()) + (string.IsNullOrEmpty(text3) ? StringResources.B() : (StringResources.BsQ() + text3)));
                    flag = false;
                    try
                    {
                        System.Threading.Monitor.Enter(obj, ref flag);
                        this.lastResult = text4;
                        // Only a success moves the phase, to Success; a failed install updates
                        // lastResult but leaves the phase unchanged.
                        if (text2 == StringResources.Br())
                        {
                            this.phase = ScUpdPhase.Success;
                            this.message = StringResources.Bsr();
                        }
                        this.seq += 1L;
                    }
                    finally
                    {
                        if (flag)
                        {
                            System.Threading.Monitor.Exit(obj);
                        }
                    }
                    UpdateManager.Trace((text2 == StringResources.Br()) ? StringResources.Bss() : StringResources.BsS(), text4);
                    if (ex == StringResources.Br())
                    {
                        UpdateManager.Trace(StringResources.BsJ(), StringResources.BsT() + wv);
                    }
                    // Deleted only after it has been processed, so each result is reported once;
                    // if anything above throws, the file stays and is read on the next call.
                    File.Delete(file);
                }
            }
            catch
            {
            }
            // Runs whether or not a result existed, keeping the results folder but removing the
            // staging folders.
            this.DeleteStaleFiles(true);
        }

        // Check worker: fetch the manifest and compare it with the installed version.
        private void RunCheck()
        {
            object obj = this.syncRoot;
            try
            {
                // Fetches the manifest text outside the lock; a network failure throws into the
                // catch below and ends in Offline.
                string text = this.source.Fetch(StringResources.U(), this.platform, this.installedVersion);
                ReleaseEntry entry = UpdateChecker.CheckForUpdate(text, this.strictMode);
                bool flag = false;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    // Entries that are not marked latest never replace info, so Info keeps the
                    // last good manifest entry.
                    if (entry.IsLatest)
                    {
                        this.info = entry;
                    }
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                // An entry not marked latest is treated as unusable and reported as Offline with
                // its version in the message.
                if (!entry.IsLatest)
                {
                    UpdateManager.Trace(StringResources.Bst(), StringResources.BsU() + entry.Version);
                    this.SetPhase(ScUpdPhase.Offline, StringResources.Bsu() + entry.Version + StringResources.BsV());
                }
                else
                {
                    ChangeNote note = entry.Note;
                    // A missing note yields 1 but is then handled as up to date by the first
                    // branch. Otherwise a positive result means the note's version is newer than
                    // the installed one and a negative result means the local build is newer.
                    int num = (note == null) ? 1 : VersionParser.CompareVersions(note.Version, this.installedVersion);
                    UpdateManager.Trace(StringResources.Bst(), StringResources.Bsv() + VersionParser.NormalizeVersion(this.installedVersion) + StringResources.BsW() + ((note != null) ? VersionParser.NormalizeVersion(note.Version) : StringResources.kp()));
                    // Up to date: target is cleared so TryStartDownload and BannerVisible stop
                    // offering a download.
                    if (note == null || num == 0)
                    {
                        flag = false;
                        try
                        {
                            System.Threading.Monitor.Enter(obj, ref flag);
                            this.target = null;
                        }
                        finally
                        {
                            if (flag)
                            {
                                System.Threading.Monitor.Exit(obj);
                            }
                        }
                        this.SetPhase(ScUpdPhase.UpToDate, StringResources.Bsw());
                    }
                    else if (num < 0)
                    {
                        flag = false;
                        try
                        {
                            System.Threading.Monitor.Enter(obj, ref flag);
                            this.target = null;
                        }
                        finally
                        {
                            if (flag)
                            {
                                System.Threading.Monitor.Exit(obj);
                            }
                        }
                        this.SetPhase(ScUpdPhase.LocalNewer, StringResources.BsX() + VersionParser.NormalizeVersion(note.Version) + StringResources.Bsx());
                    }
                    else
                    {
                        flag = false;
                        try
                        {
                            System.Threading.Monitor.Enter(obj, ref flag);
                            // Newer version: target is stored before the phase changes, so a
                            // reader seeing Available also sees the note.
                            this.target = note;
                        }
                        finally
                        {
                            if (flag)
                            {
                                System.Threading.Monitor.Exit(obj);
                            }
                        }
                        UpdateManager.Trace(StringResources.BsY(), VersionParser.NormalizeVersion(note.Version));
                        // Without an auto-updatable host the update is only announced
                        // (DevInstall), and the message text depends on the host's Mode.
                        if (!this.AutoUpdatable)
                        {
                            this.SetPhase(ScUpdPhase.DevInstall, StringResources.Bsy() + VersionParser.NormalizeVersion(note.Version) + StringResources.BsZ() + ((this.channel != null && this.channel.Mode == StringResources.Bsz()) ? StringResources.BTa() : StringResources.BTA()) + StringResources.BTB());
                        }
                        else
                        {
                            this.SetPhase(ScUpdPhase.Available, StringResources.BTb() + VersionParser.NormalizeVersion(note.Version));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is traced, and the phase falls back to Offline,
                // which RunCheckIfDue treats as a resting state that can be checked again.
                UpdateManager.Trace(StringResources.Bst(), StringResources.BTC() + ex.GetType().Name);
                this.SetPhase(ScUpdPhase.Offline, StringResources.BTc());
            }
            finally
            {
                // Clears busy on every path, including after exceptions, so the next timed check
                // can start.
                bool flag = false;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    this.busy = false;
                    this.seq += 1L;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
            }
        }

        // Worker for DiscardStaged: clears the staging folders and returns to the available state.
        private void ResetToAvailable()
        {
            bool flag = false;
            object obj = this.syncRoot;
            try
            {
                // Deletes the staging folders and then reports Available again; the target note is
                // left as it was, so a new download can be started.
                this.DeleteStaleFiles(true);
                this.SetPhase(ScUpdPhase.Available, StringResources.BTD());
            }
            finally
            {
                flag = false;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    this.busy = false;
                    this.seq += 1L;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
            }
        }

        private static readonly object instanceLock = new object();

        /// <summary>
        /// Created lazily under its own lock with a null host, so the default instance can check
        /// but never download or install until a configured instance is assigned.
        /// </summary>
        public static UpdateManager Instance
        {
            get
            {
                bool flag = false;
                UpdateManager result;
                object obj = instanceLock;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    if (UpdateManager.instance == null)
                    {
                        UpdateManager.instance = new UpdateManager(new DownloadClient(), null);
                    }
                    result = UpdateManager.instance;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
            // Replaces the shared instance; workers already queued keep a reference to the
            // instance they came from.
            set
            {
                bool flag = false;
                object obj = instanceLock;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    UpdateManager.instance = value;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
            }
        }

        private static UpdateManager instance;

        /// <summary>
        /// Each state getter from here on reads one field under syncRoot; none of them change
        /// state.
        /// </summary>
        public ScUpdPhase Phase
        {
            get
            {
                bool flag = false;
                ScUpdPhase result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = phase;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        public int Percent
        {
            get
            {
                bool flag = false;
                int result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = percent;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        public string Message
        {
            get
            {
                bool flag = false;
                string result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = message;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        public string LastError
        {
            get
            {
                bool flag = false;
                string result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = lastError;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        public string LastResult
        {
            get
            {
                bool flag = false;
                string result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = lastResult;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        public ReleaseEntry Info
        {
            get
            {
                bool flag = false;
                ReleaseEntry result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = info;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        public ChangeNote Target
        {
            get
            {
                bool flag = false;
                ChangeNote result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = target;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        public bool Busy
        {
            get
            {
                bool flag = false;
                bool result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = busy;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        public string WaitReason
        {
            get
            {
                bool flag = false;
                string result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = waitReason;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Maps the phase to a progress step: 1 while the URL is being resolved, 2 while
        /// downloading, 3 for verifying, 4 for staged or waiting, 5 for installing, and 0
        /// otherwise.
        /// </summary>
        public int Step
        {
            get
            {
                object obj = syncRoot;
                lock (obj)
                {
                    switch (phase)
                    {
                    case ScUpdPhase.Downloading:
                        return resolvingSource ? 1 : 2;
                    case ScUpdPhase.Verifying:
                        return 3;
                    case ScUpdPhase.Ready:
                    case ScUpdPhase.WaitingSafe:
                        return 4;
                    case ScUpdPhase.Installing:
                        return 5;
                    }
                    return 0;
                }
            }
        }

        public DateTime LastCheckUtc
        {
            get
            {
                bool flag = false;
                DateTime result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = lastCheck;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Polled by the UI; any change since the last read means some other getter may now return
        /// something different.
        /// </summary>
        public long Seq
        {
            get
            {
                bool flag = false;
                long result;
                object obj = syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = seq;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Default settings: first check 45 seconds after the first tick, rechecks every 15
        /// minutes, and manual checks at most every 10 seconds. MinValue timestamps mean "never",
        /// which RunCheckIfDue and BeginCheck depend on.
        /// </summary>
        public UpdateManager(IDownloader downloader, IHostProcess host)
        {
            this.syncRoot = new object();
            this.installedVersion = StringResources.UR();
            this.platform = StringResources.d();
            // Caches QueueOnPool in the static field so every instance shares one delegate.
            this.dispatcher = (defaultDispatcher ?? (defaultDispatcher = new Action<Action>(UpdateManager.QueueOnPool)));
            this.strictMode = true;
            this.firstCheckDelay = TimeSpan.FromSeconds(45.0);
            this.recheckInterval = TimeSpan.FromMinutes(15.0);
            this.minRetryGap = TimeSpan.FromSeconds(10.0);
            // Progress starts as unknown until a download begins.
            this.percent = -1;
            this.message = StringResources.B();
            this.lastError = StringResources.B();
            this.lastResult = StringResources.B();
            this.waitReason = StringResources.B();
            this.firstTick = DateTime.MinValue;
            this.lastCheck = DateTime.MinValue;
            this.lastManualCheck = DateTime.MinValue;
            this.source = downloader;
            this.channel = host;
        }

        /// <summary>
        /// Every phase change goes through here so that phase, message and seq move together under
        /// one lock; a null text becomes empty.
        /// </summary>
        private void SetPhase(ScUpdPhase newPhase, string text)
        {
            bool flag = false;
            object obj = this.syncRoot;
            try
            {
                System.Threading.Monitor.Enter(obj, ref flag);
                this.phase = newPhase;
                this.message = (text ?? StringResources.B());
                this.seq += 1L;
            }
            finally
            {
                if (flag)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Logging failures are swallowed so diagnostics can never abort a check, download or
        /// install.
        /// </summary>
        private static void Trace(string tag, string text)
        {
            try
            {
                TraceLog.Write(StringResources.UT(), StringResources.BGd(), tag, text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves the work folder: workDirOverride if set, otherwise a subfolder of
        /// SuiteStorage.SuiteDir.
        /// </summary>
        private string WorkPath(string name)
        {
            string text = this.workDirOverride;
            if (string.IsNullOrEmpty(text))
            {
                try
                {
                    text = Path.Combine(SuiteStorage.SuiteDir, StringResources.Bsb());
                }
                catch
                {
                    // If the suite folder cannot be resolved, a subfolder of the system temp
                    // folder is used instead.
                    text = Path.Combine(Path.GetTempPath(), StringResources.BsC());
                }
            }
            // A null name returns the folder itself; InstallStaged passes that to the installer.
            return (name != null) ? Path.Combine(text, name) : text;
        }

        /// <summary>
        /// Error shows the banner only while a target is known, the same condition under which
        /// TryStartDownload allows a retry.
        /// </summary>
        public bool BannerVisible
        {
            get
            {
                ScUpdPhase current = this.Phase;
                return current == ScUpdPhase.Available || current == ScUpdPhase.Downloading || current == ScUpdPhase.Verifying || current == ScUpdPhase.Ready || current == ScUpdPhase.WaitingSafe || current == ScUpdPhase.Installing || (current == ScUpdPhase.Error && this.Target != null);
            }
        }

        /// <summary>
        /// Internal read of the staged package path, taken under the lock like the public getters.
        /// </summary>
        internal string T_Staged
        {
            get
            {
                bool flag = false;
                string result;
                object obj = this.syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = this.stagedPath;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Holds the action so its Run method fits WaitCallback; any exception the action throws
        /// escapes on the pool thread.
        /// </summary>
        private sealed class ActionRunner
        {
            public Action action;

            public ActionRunner()
            {
            }

            public void Run(object state)
            {
                this.action.Invoke();
            }
        }

        /// <summary>
        /// Worker state for one download: the note captured by TryStartDownload and the manager it
        /// reports to.
        /// </summary>
        private sealed class DownloadAndStageJob
        {
            public ChangeNote release;

            public UpdateManager owner;

            public DownloadAndStageJob()
            {
            }

            public void DownloadAndStage()
            {
                string text = this.owner.WorkPath(StringResources.Bsh());
                // The download file is named from the normalized version and placed in the first
                // staging folder.
                string text2 = Path.Combine(text, StringResources.Chg() + VersionParser.NormalizeVersion(this.release.Version) + StringResources.ChH());
                object obj = this.owner.syncRoot;
                try
                {
                    // Clears the leftovers of any earlier run first; this also removes the verify
                    // and install folders.
                    this.owner.DeleteStaleFiles(true);
                    Directory.CreateDirectory(text);
                    string error;
                    // A null URL is turned into an exception carrying the source's error text, or
                    // a default text, so the general catch reports it through Fail.
                    string url = this.owner.source.Extract(out error);
                    if (url == null)
                    {
                        throw new InvalidOperationException(error ?? StringResources.Chh());
                    }
                    UpdateManager.Trace(StringResources.ChI(), VersionParser.NormalizeVersion(this.release.Version));
                    bool flag = false;
                    try
                    {
                        System.Threading.Monitor.Enter(obj, ref flag);
                        // Once a URL exists, Step moves from 1 to 2; the SetPhase below refreshes
                        // the message and bumps seq.
                        this.owner.resolvingSource = false;
                    }
                    finally
                    {
                        if (flag)
                        {
                            System.Threading.Monitor.Exit(obj);
                        }
                    }
                    this.owner.SetPhase(ScUpdPhase.Downloading, StringResources.Chi());
                    // Blocks this worker until the transfer ends; progress and cancellation are
                    // reported through the two callbacks below.
                    this.owner.source.DownloadWithProgress(url, text2, new Action<long, long>(this.ReportProgress), new Func<bool>(this.IsCancelRequested));
                    // The transfer may return normally after a cancel, so the flag is checked
                    // again before verification starts.
                    bool flag2 = false;
                    try
                    {
                        System.Threading.Monitor.Enter(obj, ref flag2);
                        if (this.owner.cancelRequested)
                        {
                            throw new OperationCanceledException();
                        }
                    }
                    finally
                    {
                        if (flag2)
                        {
                            System.Threading.Monitor.Exit(obj);
                        }
                    }
                    UpdateManager.Trace(StringResources.ChJ(), VersionParser.NormalizeVersion(this.release.Version));
                    this.owner.SetPhase(ScUpdPhase.Verifying, StringResources.Chj());
                    string text4;
                    // Returns null on success or an error text otherwise, and writes the staged
                    // package path into the out parameter, which becomes stagedPath.
                    string text3 = PackageVerifier.VerifyPackage(text2, this.release, this.owner.WorkPath(StringResources.BsI()), out text4);
                    // The downloaded file is removed whether or not verification passed; only the
                    // verifier's output is kept.
                    try
                    {
                        File.Delete(text2);
                    }
                    catch
                    {
                    }
                    // A verification error discards the staging folders and leaves the manager in
                    // Error with the target kept for a retry.
                    if (text3 != null)
                    {
                        UpdateManager.Trace(StringResources.ChK(), text3);
                        this.owner.DeleteStaleFiles(true);
                        this.owner.Fail(StringResources.Chk() + text3);
                    }
                    else
                    {
                        UpdateManager.Trace(StringResources.ChL(), VersionParser.NormalizeVersion(this.release.Version) + StringResources.a() + this.release.Category.Substring(0, 12));
                        flag2 = false;
                        try
                        {
                            System.Threading.Monitor.Enter(obj, ref flag2);
                            // stagedPath and a 100 percent value are set before Ready is
                            // published, so a caller that sees Ready can install at once.
                            this.owner.stagedPath = text4;
                            this.owner.percent = 100;
                        }
                        finally
                        {
                            if (flag2)
                            {
                                System.Threading.Monitor.Exit(obj);
                            }
                        }
                        this.owner.SetPhase(ScUpdPhase.Ready, StringResources.Chl());
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancel path: staging is cleared and the state goes back to Available with
                    // unknown progress, not to Error.
                    this.owner.DeleteStaleFiles(true);
                    bool flag4 = false;
                    try
                    {
                        System.Threading.Monitor.Enter(obj, ref flag4);
                        this.owner.percent = -1;
                    }
                    finally
                    {
                        if (flag4)
                        {
                            System.Threading.Monitor.Exit(obj);
                        }
                    }
                    this.owner.SetPhase(ScUpdPhase.Available, StringResources.ChM());
                    UpdateManager.Trace(StringResources.Chm(), StringResources.B());
                }
                catch (Exception ex)
                {
                    // Any other failure (resolving, transfer, file system) is traced with its
                    // message and reported through Fail.
                    this.owner.DeleteStaleFiles(true);
                    UpdateManager.Trace(StringResources.ChN(), ex.Message);
                    this.owner.Fail(StringResources.Chn() + ex.Message);
                }
                finally
                {
                    // busy is released on every path so TryStartDownload or TryInstallStaged can
                    // run next.
                    bool flag5 = false;
                    try
                    {
                        System.Threading.Monitor.Enter(obj, ref flag5);
                        this.owner.busy = false;
                        this.owner.seq += 1L;
                    }
                    finally
                    {
                        if (flag5)
                        {
                            System.Threading.Monitor.Exit(obj);
                        }
                    }
                }
            }

            /// <summary>
            /// Called by the downloader with bytes received so far and the total.
            /// </summary>
            public void ReportProgress(long received, long total)
            {
                // When the total is unknown (0 or less), the note's SortKey is used as the
                // expected size; if neither is positive the percent is -1.
                long num = (total > 0L) ? total : this.release.SortKey;
                // Example: 5,242,880 of 10,485,760 bytes gives 50; the value is capped at 100 if
                // more arrives than expected.
                int num2 = (num > 0L) ? ((int)Math.Min(100L, received * 100L / num)) : -1;
                bool flag = false;
                object obj = this.owner.syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    // seq moves only when the whole percent changes, so frequent chunk callbacks
                    // do not flood pollers.
                    if (num2 != this.owner.percent)
                    {
                        this.owner.percent = num2;
                        this.owner.seq += 1L;
                    }
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
            }

            /// <summary>
            /// Passed to the downloader as its cancel probe; it reads the flag under the lock on
            /// each call.
            /// </summary>
            private bool IsCancelRequested()
            {
                bool flag = false;
                bool result;
                object obj = this.owner.syncRoot;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    result = this.owner.cancelRequested;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Worker state for one install: the note and staged file captured by TryInstallStaged.
        /// </summary>
        private sealed class InstallStagedJob
        {
            public ChangeNote release;

            public string stagedFile;

            public UpdateManager owner;

            public InstallStagedJob()
            {
            }

            /// <summary>
            /// Asks the host whether installing now is acceptable, checks the staged package again,
            /// writes the helper and its arguments file, starts the helper through the host, and
            /// finally terminates the host.
            /// </summary>
            public void InstallStaged()
            {
                object obj = this.owner.syncRoot;
                try
                {
                    string text = null;
                    try
                    {
                        // A non-null answer means the host declines for now; a throwing read is
                        // turned into a reason text and treated the same way.
                        text = this.owner.channel.ReadStdout();
                    }
                    catch (Exception ex)
                    {
                        text = StringResources.ChO() + ex.Message + StringResources.aN();
                    }
                    // A declined install stores the reason and moves to WaitingSafe; stagedPath
                    // stays, so TryInstallStaged can be called again. Otherwise the staged file
                    // must still exist and its hash text must be exactly 64 characters long.
                    if (text != null)
                    {
                        UpdateManager.Trace(StringResources.Cho(), text);
                        bool flag3 = false;
                        try
                        {
                            System.Threading.Monitor.Enter(obj, ref flag3);
                            this.owner.waitReason = text;
                        }
                        finally
                        {
                            if (flag3)
                            {
                                System.Threading.Monitor.Exit(obj);
                            }
                        }
                        this.owner.SetPhase(ScUpdPhase.WaitingSafe, StringResources.ChP());
                    }
                    else if (!File.Exists(this.stagedFile) || PackageVerifier.ComputeFileHash(this.stagedFile).Length != 64)
                    {
                        this.owner.Fail(StringResources.Chp());
                    }
                    else
                    {
                        // A specific file must exist in the host's custom folder; a missing
                        // CustomDir is treated as an empty path.
                        string path = Path.Combine(this.owner.channel.CustomDir ?? StringResources.B(), StringResources.BSX());
                        if (!File.Exists(path))
                        {
                            this.owner.Fail(StringResources.ChQ());
                        }
                        else
                        {
                            string text2 = this.owner.WorkPath(StringResources.Bsi());
                            Directory.CreateDirectory(text2);
                            // The helper's bytes come from a resource and are accepted only when
                            // their hash matches the stored value; otherwise the install fails
                            // before anything is written.
                            byte[] array = Convert.FromBase64String(StringResources.Chq());
                            if (PackageVerifier.ComputeBytesHash(array) != StringResources.ChR())
                            {
                                this.owner.Fail(StringResources.Chr());
                            }
                            else
                            {
                                string item = Path.Combine(text2, StringResources.ChS());
                                // The helper is written into the install staging folder, which
                                // DeleteStaleFiles removes on the next cleanup.
                                File.WriteAllBytes(item, array);
                                string text3 = Path.Combine(text2, StringResources.Chs());
                                // Nine prefixed lines: target and installed versions, staged file
                                // and its hash, the required file, the custom folder, the host
                                // executable and process id, and the work folder.
                                string[] array2 = new string[9];
                                array2[0] = StringResources.ChT() + VersionParser.NormalizeVersion(this.release.Version);
                                array2[1] = StringResources.Cht() + VersionParser.NormalizeVersion(this.owner.installedVersion);
                                array2[2] = StringResources.ChU() + this.stagedFile;
                                array2[3] = StringResources.Chu() + PackageVerifier.ComputeFileHash(this.stagedFile);
                                array2[4] = StringResources.ChV() + path;
                                array2[5] = StringResources.Chv() + this.owner.channel.CustomDir;
                                array2[6] = StringResources.ChW() + this.owner.channel.NtExe;
                                array2[7] = StringResources.Chw() + this.owner.channel.NtPid.ToString(CultureInfo.InvariantCulture);
                                array2[8] = StringResources.ChX() + this.owner.WorkPath(null);
                                // Written as UTF-8 without a byte order mark.
                                File.WriteAllLines(text3, array2, new UTF8Encoding(false));
                                try
                                {
                                    // Tries to save the workspace under a label naming the target
                                    // version; a failure here does not stop the install.
                                    WorkspaceSyncManager.TrySave(StringResources.Chx() + VersionParser.NormalizeVersion(this.release.Version), true);
                                }
                                catch
                                {
                                }
                                string error;
                                // The arguments file path goes to the helper wrapped in the same
                                // resource string on both sides; a failed start leaves the host
                                // running and reports Error.
                                if (!this.owner.channel.TryStart(item, StringResources.N() + text3 + StringResources.N(), out error))
                                {
                                    this.owner.Fail(StringResources.ChY() + error);
                                }
                                else
                                {
                                    this.owner.installCount++;
                                    UpdateManager.Trace(StringResources.Chy(), VersionParser.NormalizeVersion(this.owner.installedVersion) + StringResources.Ee() + VersionParser.NormalizeVersion(this.release.Version));
                                    UpdateManager.Trace(StringResources.ChZ(), StringResources.Chz());
                                    bool flag3 = false;
                                    try
                                    {
                                        System.Threading.Monitor.Enter(obj, ref flag3);
                                        this.owner.waitReason = StringResources.B();
                                    }
                                    finally
                                    {
                                        if (flag3)
                                        {
                                            System.Threading.Monitor.Exit(obj);
                                        }
                                    }
                                    this.owner.SetPhase(ScUpdPhase.Installing, StringResources.CIA());
                                    // Installing is published and waitReason cleared before the
                                    // host is asked to terminate.
                                    this.owner.channel.Terminate();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any unexpected exception, such as a write or hash failure, ends in Error
                    // with its message.
                    this.owner.Fail(StringResources.CIa() + ex.Message);
                }
                finally
                {
                    // busy is cleared even after Terminate, so a host that keeps running can still
                    // retry.
                    bool flag5 = false;
                    try
                    {
                        System.Threading.Monitor.Enter(obj, ref flag5);
                        this.owner.busy = false;
                        this.owner.seq += 1L;
                    }
                    finally
                    {
                        if (flag5)
                        {
                            System.Threading.Monitor.Exit(obj);
                        }
                    }
                }
            }
        }
    }
}
