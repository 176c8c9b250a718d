/*
 * Checks an online JSON descriptor for a newer version, downloads the new executable and swaps it
 * in for the running one. Check calls Fetch, then HasNewer, and returns the descriptor only when
 * its version is higher. Download streams into a temporary file at a path picked by ResolveTarget
 * and renames it only once complete. ApplyUpdate moves the running EXE aside, puts the download at
 * its path and restores the old file on failure. CleanupOldExecutable later deletes the
 * moved-aside copies, retrying on a timer. The only shared state is LastError, which each Check
 * resets.
 */
namespace zenrelin.ModbusSimulator
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using Newtonsoft.Json;

    /// <summary>
    /// 在线软件更新：联网取更新 JSON → 比版本 → 下载可执行文件 → 热替换已运行 EXE（Windows 锁定运行中文件，重命名占位后落盘）。
    /// 版本号见 ChangeLog.Entries 第一条（CurrentVersion）；请与线上 JSON 的 version 保持一致。
    /// </summary>
    internal static class UpdateService
    {
        /// <summary>
        /// Filled from the update JSON by JsonConvert. Check treats a missing or blank Version as
        /// no update.
        /// </summary>
        internal sealed class SoftwareUpdate
        {
            [JsonProperty("no")] public string No { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("download")] public string Download { get; set; }
        }

        /// <summary>
        /// received is the number of bytes written so far; total is the response ContentLength,
        /// which is -1 when the server sends no length.
        /// </summary>
        internal delegate void DownloadProgressHandler(long received, long total);

        static string _lastError;

        /// <summary>最近一次检查时取数失败的原因（未联网/超时等）。</summary>
        public static string LastError { get { return _lastError; } private set { _lastError = value; } }

        /// <summary>
        /// 检查是否有新版本。<paramref name="localVersion"/> 本机版本。
        /// 无新版本或失败返回 null；取数失败时在 <see cref="LastError"/> 记录原因（调用方可静默处理）。
        /// </summary>
        public static SoftwareUpdate Check(string localVersion)
        {
            // Cleared first so an earlier message is not reported after a later success. Only a
            // fetch exception sets it again.
            LastError = null;
            string json;
            try
            {
                json = Fetch(Strings.Get(15008));
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;   // 无网络 / 超时 / 站点不可达等 —— 非错误，安静返回
            }
            // Fetch returns null for non-2xx responses, so these end here as no update with
            // LastError still null.
            if (string.IsNullOrWhiteSpace(json)) return null;

            SoftwareUpdate s;
            // Malformed JSON also counts as no update and, unlike a fetch failure, leaves
            // LastError null.
            try { s = JsonConvert.DeserializeObject<SoftwareUpdate>(json); }
            catch { return null; }

            if (s == null || string.IsNullOrWhiteSpace(s.Version)) return null;
            // Example: local "1.5.0" and online "v1.6" normalize to 1.5.0 and 1.6; 1.6 > 1.5.0, so
            // the descriptor is returned.
            return HasNewer(localVersion, s.Version) ? s : null;
        }

        /// <summary>
        /// 下载更新包到 <paramref name="folder"/>（传 null 或不可写目录则用临时目录），文件名按版本生成。
        /// 返回：成功 → true 且 savedPath 为落盘路径；取消/失败 → false。
        /// </summary>
        public static bool Download(string url, string folder, string version,
            DownloadProgressHandler onProgress, Func<bool> isCanceled,
            out string savedPath, out string error)
        {
            savedPath = null;
            error = null;
            if (string.IsNullOrWhiteSpace(url))
            {
                error = Strings.Get(15016);
                return false;
            }

            // PickFileName gives the base name. ResolveTarget checks that the folder is writable
            // and may return a numbered variant, or null when no candidate folder works.
            string target = ResolveTarget(folder, PickFileName(url, version));
            if (target == null)
            {
                error = Strings.Get(15044);
                return false;
            }

            // Data goes to this side file first, so a partial download never sits at the final
            // name.
            string temp = target + Strings.Get(15074);

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = Strings.Get(15088);
                req.Timeout = 15000;             // 15s（TCP 阻塞连接上限）
                req.ReadWriteTimeout = 30000;    // 30s（下载期间每次读/写无数据即超时，断线检测）
                req.UserAgent = Strings.Get(15098);
                req.AllowAutoRedirect = true;
                req.Proxy = null;                // 不使用系统代理

                using (WebResponse resp = req.GetResponse())
                {
                    using (Stream stream = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        long total = resp.ContentLength;  // 未知长度返回 -1

                        // Each 81920-byte chunk is written to disk before progress is reported.
                        byte[] buffer = new byte[81920];
                        long received = 0;
                        if (onProgress != null) { onProgress(0, total); }

                        int n;
                        while (stream != null && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Cancellation is checked after each read, so the chunk just read is
                            // dropped. The finally block removes the partial temp file.
                            if (isCanceled != null && isCanceled())
                            {
                                error = Strings.Get(15140);
                                return false;
                            }
                            fs.Write(buffer, 0, n);
                            received += n;
                            if (onProgress != null) { onProgress(received, total); }
                        }

                        fs.Flush();

                        // 已知总长却不足 → 服务器提前关连接，不落盘残缺文件。
                        if (total > 0 && received != total)
                        {
                            // Example: total 1000 and received 800 give an error built from both
                            // counts, and the temp file is discarded.
                            error = Strings.Get(15154) + received.ToString(CultureInfo.InvariantCulture) + Strings.Get(15170) + total.ToString(CultureInfo.InvariantCulture) + Strings.Get(15180);
                            return false;
                        }
                    }
                }

                // This runs after the using blocks have closed the file stream, so the temp file
                // can be moved. An existing target is deleted first because File.Move does not
                // overwrite.
                if (File.Exists(target)) { File.Delete(target); }
                File.Move(temp, target);
                savedPath = target;
                return true;
            }
            catch (WebException wex)
            {
                // When the server answered with an error status, the message carries the numeric
                // status code and its description. Without a response (name lookup, timeout,
                // refused connection) the exception message is used.
                HttpWebResponse hr = wex.Response as HttpWebResponse;
                if (hr != null)
                {
                    error = Strings.Get(15192) + ((int)hr.StatusCode) + Strings.Get(324) + hr.StatusDescription;
                }
                else
                {
                    error = wex.Message;
                }
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                // This runs on every path. After a successful move the temp file no longer exists,
                // so it only removes leftovers from a failure or a cancel.
                TryDelete(temp);
            }
        }

        /// <summary>
        /// 用已下载文件替换 EXE。
        /// 步骤（含回滚）：旧版本改名 → 新 EXE 落到原路径（同盘移动、跨盘复制），失败则把旧版本改回。
        /// </summary>
        public static bool ApplyUpdate(string downloadedPath, string appPath, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(downloadedPath) || !File.Exists(downloadedPath))
            {
                error = Strings.Get(15206);
                return false;
            }
            if (string.IsNullOrEmpty(appPath) || !File.Exists(appPath))
            {
                error = Strings.Get(15228);
                return false;
            }

            // The aside name is the app path plus a fixed suffix. If a leftover with that name
            // cannot be deleted, a variant that includes the current time is used so the move
            // below does not collide.
            string old = appPath + Strings.Get(15250);
            TryDelete(old);
            if (File.Exists(old))
            {
                old = appPath + Strings.Get(294) + DateTime.Now.ToString(Strings.Get(15262), CultureInfo.InvariantCulture) + Strings.Get(15250);
            }

            // The running EXE is renamed before anything is written. If this fails, nothing has
            // changed yet and the method stops.
            try { File.Move(appPath, old); }
            catch (Exception ex)
            {
                error = Strings.Get(15294) + ex.Message;
                return false;
            }

            try
            {
                // Matching path roots take a rename; different roots copy with overwrite and then
                // delete the download. Example: D:\dl\a.exe against C:\app\a.exe compares "D:\"
                // with "C:\" and copies.
                string r1 = Path.GetPathRoot(Path.GetFullPath(downloadedPath));
                string r2 = Path.GetPathRoot(Path.GetFullPath(appPath));
                if (string.Equals(r1, r2, StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(downloadedPath, appPath);
                }
                else
                {
                    File.Copy(downloadedPath, appPath, true);
                    TryDelete(downloadedPath);
                }
            }
            catch (Exception ex)
            {
                // Rollback removes any partly written file at appPath and moves the old file back
                // only if the path is then free. Errors here are swallowed so the first error is
                // the one reported.
                try { TryDelete(appPath); if (!File.Exists(appPath)) { File.Move(old, appPath); } } catch { }
                error = Strings.Get(15314) + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 启动时清理主程序旁残留的旧版本文件；仍被锁定删不掉时每 500ms 重试一次，最多约 20s。
        /// </summary>
        public static void CleanupOldExecutable()
        {
            try
            {
                string me = Application.ExecutablePath;
                if (string.IsNullOrEmpty(me)) return;
                string dir = Path.GetDirectoryName(me);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

                // The executable's file name plus a suffix serves as a Directory.GetFiles search
                // pattern for the aside copies.
                string pattern = Path.GetFileName(me) + Strings.Get(15334);
                // If everything is gone on the first try, no timer is started.
                if (CleanupOldFiles(dir, pattern)) return;

                // 40 ticks at 500 ms each gives about 20 seconds of retries.
                int left = 40;   // 多留约 20s，给特定杀毒短时间锁
                System.Threading.Timer retry = null;
                retry = new System.Threading.Timer(delegate
                {
                    try
                    {
                        // When cleanup succeeds, the || short-circuits and the counter is not
                        // decremented. Otherwise each tick costs one retry until the counter
                        // reaches zero, and then the timer disposes itself.
                        if (CleanupOldFiles(dir, pattern) || --left <= 0)
                        {
                            System.Threading.Timer t = retry;
                            retry = null;
                            if (t != null) { t.Dispose(); }
                        }
                    }
                    catch { }
                }, null, 500, 500);
            }
            catch { }
        }

        /// <summary>返回是否已无残留旧文件（即便为 0 个，也算目标达成）</summary>
        static bool CleanupOldFiles(string dir, string pattern)
        {
            try
            {
                // Deletes each match, then lists the folder again. The result is true only if
                // nothing remains, so an empty match list also counts as done.
                string[] old = Directory.GetFiles(dir, pattern);
                foreach (string f in old) { TryDelete(f); }
                return Directory.GetFiles(dir, pattern).Length == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 优先用指定目录，不可写时回退临时目录；先试建文件确认可写。
        /// </summary>
        static string ResolveTarget(string folder, string fileName)
        {
            // The caller's folder is tried first, then a subfolder of the temp path; a null first
            // slot is skipped.
            string[] dirs = new string[]
            {
                string.IsNullOrEmpty(folder) ? null : folder,
                Path.Combine(Path.GetTempPath(), Strings.Get(15348))
            };
            for (int i = 0; i < dirs.Length; i++)
            {
                if (string.IsNullOrEmpty(dirs[i])) { continue; }
                try
                {
                    if (!Directory.Exists(dirs[i])) { Directory.CreateDirectory(dirs[i]); }
                    string path = UniquePath(Path.Combine(dirs[i], fileName));
                    // CreateNew throws if the file exists or the folder is not writable, which
                    // moves the loop on to the next folder. The probe is deleted at once, so the
                    // returned path is free but not reserved.
                    using (FileStream probe = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                    File.Delete(path);
                    return path;
                }
                catch
                {
                    continue;
                }
            }
            return null;
        }

        /// <summary>按版本号生成下载文件名，非法字符替换为 _。</summary>
        static string PickFileName(string url, string version)
        {
            string v = (version ?? "").Trim();
            string name = Strings.Get(15372) + (v.Length > 0 ? Strings.Get(1030) + v : "") + Strings.Get(15400);
            // Characters that are invalid in file names, such as ':' in a version like "1.5:0",
            // become '_'.
            foreach (char c in Path.GetInvalidFileNameChars()) { name = name.Replace(c, '_'); }
            return name;
        }

        /// <summary>若路径已存在则加序号避免覆盖</summary>
        static string UniquePath(string path)
        {
            // Tries the name with counters 2 through 99 inserted, then falls back to a name that
            // includes the current time.
            if (!File.Exists(path)) { return path; }
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 2; i < 100; i++)
            {
                string alt = Path.Combine(dir, name + Strings.Get(15412) + i.ToString(CultureInfo.InvariantCulture) + Strings.Get(2974) + ext);
                if (!File.Exists(alt)) { return alt; }
            }
            return Path.Combine(dir, name + Strings.Get(15420) + DateTime.Now.ToString(Strings.Get(15426), CultureInfo.InvariantCulture) + ext);
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) { File.Delete(path); } }
            catch { }
        }

        /// <summary>在线版本严格高于本机版本；本机为空时云端有号即更新；无法解析时按字符串是否不同判断</summary>
        static bool HasNewer(string localVersion, string onlineVersion)
        {
            // Examples: an empty local version gives true. "1.5.0" against "1.5.0" gives false.
            // Unparsable values such as "beta" and "beta2" only need to differ to return true.
            if (string.IsNullOrWhiteSpace(onlineVersion)) return false;
            if (string.IsNullOrWhiteSpace(localVersion)) return true;

            localVersion = Normalize(localVersion);
            onlineVersion = Normalize(onlineVersion);

            System.Version lo, ol;
            if (System.Version.TryParse(localVersion, out lo) && System.Version.TryParse(onlineVersion, out ol))
            {
                return ol > lo;
            }
            return !string.Equals(localVersion, onlineVersion, StringComparison.OrdinalIgnoreCase);
        }

        static string Normalize(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            // Only one leading v or V is removed, so "V1.2" becomes "1.2".
            if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V')) { s = s.Substring(1); }
            return s;
        }

        /// <summary>GET 响应体文本。8s 超时，异常向上抛（由 Check 捕获后静默跳过）。</summary>
        static string Fetch(string no)
        {
            string baseUrl = Strings.Get(15442);
            string file = no;
            string pin = Strings.Get(15520);
            long t = DateTime.UtcNow.Ticks;               // 防命中旧缓存
            // The URL joins a base, the key passed in by Check, a fixed part and the current
            // ticks, so every request URL is distinct.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + file + pin + t.ToString(CultureInfo.InvariantCulture));
            req.Method = Strings.Get(15088);
            req.Timeout = 8000;
            req.ReadWriteTimeout = 8000;
            req.UserAgent = Strings.Get(15098);
            req.Accept = Strings.Get(15540);
            req.Proxy = null;              // 不走系统代理

            using (WebResponse resp = req.GetResponse())
            {
                // 非 2xx 视为无内容，不把错误页当 JSON
                HttpWebResponse http = resp as HttpWebResponse;
                // A response that is not HTTP skips the status check.
                if (http != null)
                {
                    int code = (int)http.StatusCode;
                    if (code < 200 || code >= 300) { return null; }
                }
                using (Stream s = resp.GetResponseStream())
                {
                    if (s == null) { return null; }
                    // The body is always decoded as UTF-8, whatever charset the response declares.
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    {
                        return r.ReadToEnd();
                    }
                }
            }
        }
    }
}
