using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace LeastCount.View
{
    /// <summary>
    /// Saves the Core's gameplay log to disk and uploads it in the background.
    /// It does nothing in editor builds or in autoplay/screenshot/batch runs
    /// (unless -record is given), nor when there is no server to send to, and
    /// it never blocks play.
    ///
    /// The file format is JSONL, gzipped: line 1 is batch metadata, every
    /// following line one logged action. At the end of a Round a snapshot line
    /// holding the save is added.
    /// </summary>
    public sealed class PlayRecorder : MonoBehaviour
    {
        private const string InstallKey = "install_id";
        /// <summary>
        /// This is 100 MiB, 104,857,600 bytes, of finished files kept before Trim deletes any.
        /// </summary>
        private const long MaxPending = 100L * 1024 * 1024;
        private const float Every = 120f;

        private Func<Game> current;
        private Game last;
        private Core.Phase lastPhase;
        private int lastRound;
        private float lastFlush;
        private bool sending;
        private float retryAt;

        /// <summary>Off in the editor and in automated runs, unless -record is given.</summary>
        private static bool Enabled
        {
            get
            {
                if (Application.isEditor)
                {
                    return false;
                }
                string[] args = Environment.GetCommandLineArgs();
                if (args.Contains("-record"))
                {
                    return true;
                }
                // -record is checked first, so it wins over -norecord and the automation flags.
                return !args.Any(a => a == "-autoplay" || a == "-autoshot" || a == "-batchmode" || a == "-norecord");
            }
        }

        /// <summary>Anonymous but stable per install, so runs group into profiles.</summary>
        public static string InstallId
        {
            get
            {
                string id = PlayerPrefs.GetString(InstallKey, "");
                if (string.IsNullOrEmpty(id))
                {
                    // This is 32 hex digits without hyphens. It is saved at once so later calls
                    // return the same id.
                    id = Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString(InstallKey, id);
                    PlayerPrefs.Save();
                }
                return id;
            }
        }

        private static string Folder => Path.Combine(Application.persistentDataPath, "telemetry");

        /// <param name="game">How to reach the CURRENT run's game — it is replaced
        /// whenever a fresh run starts, so it cannot be captured once.</param>
        public void Init(Func<Game> game)
        {
            current = game;
        }

        private void Update()
        {
            Game g = current?.Invoke();
            // A new Game instance means a new run has started. The old one is flushed once before
            // tracking switches.
            if (!ReferenceEquals(g, last))
            {
                if (last != null)
                {
                    Flush(last, false);   // save what is left of the previous run
                }
                last = g;
                if (g != null)
                {
                    lastPhase = g.S.Phase;
                    lastRound = g.S.Round;
                }
            }
            if (g != null)
            {
                g.TelemetryTick();
                if (g.S.Phase != lastPhase || g.S.Round != lastRound)
                {
                    lastPhase = g.S.Phase;
                    lastRound = g.S.Round;
                    // The snapshot is taken only when entering one of these end phases, once per
                    // change.
                    if (g.S.Phase is Core.Phase.Results or Core.Phase.Shop or Core.Phase.GameOver or Core.Phase.Victory)
                    {
                        Flush(g, true);
                    }
                }
                else if (Time.unscaledTime - lastFlush > Every && g.Tel.Count > 0)
                {
                    Flush(g, false);
                }
            }
            // The sending flag keeps only one upload running at a time.
            if (!sending && Time.unscaledTime >= retryAt && GameInfo.Server != null && Enabled)
            {
                StartCoroutine(SendNext());
            }
        }

        private void OnApplicationQuit()
        {
            Game g = current?.Invoke();
            if (g != null)
            {
                Flush(g, false);
            }
        }

        /// <summary>
        /// Drains the Core's log to disk under a sortable name that leads with
        /// the RunId, so a run's pieces stay together.
        ///
        /// Format is JSONL: one JSON object per line, gzipped as one stream;
        /// line 1 is batch metadata, every following line one logged action.
        /// With <paramref name="snapshot"/> the current save is added once.
        /// </summary>
        private void Flush(Game g, bool snapshot)
        {
            lastFlush = Time.unscaledTime;
            // The log is taken before the Enabled check, so a disabled recorder still empties it
            // each flush.
            List<string> actions = g.TakeTelemetry();
            if (!Enabled)
            {
                return;
            }
            if (actions.Count == 0 && !snapshot)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Folder);
                StringBuilder sb = new StringBuilder();
                sb.Append(new Game.Json().Str("type", "batch").Str("install", InstallId).Str("run", g.RunId)
                    .Str("version", GameInfo.Version).Num("seed", g.Rng.Seed)
                    .Bool("tutorial", g.IsTutorial).Str("os", SystemInfo.operatingSystem)
                    .Str("screen", $"{Screen.width}x{Screen.height}")
                    .Num("sent", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).Close()).Append('\n');
                // If the game cannot save, a snapshot flush writes only the batch line and the
                // actions.
                if (snapshot && g.CanSave)
                {
                    SaveData sd = g.ToSave();
                    sd.actions.Clear();   // the log is in the actions file; a save twin would double it
                    sd.log.Clear();
                    sb.Append(new Game.Json()
                        .Str("type", "snap").Num("r", g.S.Round).Str("ph", g.S.Phase.ToString())
                        .Raw("save", JsonUtility.ToJson(sd)).Close()).Append('\n');
                }
                foreach (string line in actions)
                {
                    sb.Append(line).Append('\n');
                }
                string name = $"{g.RunId}_{DateTime.UtcNow:yyyyMMddHHmmssfff}.jsonl.gz";
                string tmp = Path.Combine(Folder, name + ".part");   // written then renamed: never sent half-written
                // The gzip stream must be disposed before the move, so its footer is written and
                // the file closed.
                using (FileStream raw = File.Create(tmp))
                using (GZipStream gz = new GZipStream(raw, CompressionLevel.Optimal))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    gz.Write(bytes, 0, bytes.Length);
                }
                // The millisecond timestamp keeps names from colliding. A failed move lands in the
                // catch below.
                File.Move(tmp, Path.Combine(Folder, name));
                Trim();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LeastCount] Recording not saved: " + e.Message);
            }
        }

        /// <summary>Oldest unsent files go first once the pile grows past the cap.</summary>
        private static void Trim()
        {
            // Names sort by RunId, then by timestamp.
            List<FileInfo> files = new DirectoryInfo(Folder).GetFiles("*.jsonl.gz").OrderBy(f => f.Name).ToList();
            long total = files.Sum(f => f.Length);
            for (int i = 0; i < files.Count && total > MaxPending; i++)
            {
                total -= files[i].Length;
                files[i].Delete();
            }
        }

        private IEnumerator SendNext()
        {
            if (!Directory.Exists(Folder))
            {
                // No folder yet: check again in 30 s. With no file, check again in 5 s.
                retryAt = Time.unscaledTime + 30f;
                yield break;
            }
            FileInfo file = new DirectoryInfo(Folder).GetFiles("*.jsonl.gz").OrderBy(f => f.Name).FirstOrDefault();
            if (file == null)
            {
                retryAt = Time.unscaledTime + 5f;
                yield break;
            }
            sending = true;
            byte[] data;
            try
            {
                data = File.ReadAllBytes(file.FullName);
            }
            catch
            {
                sending = false;               // unreadable for now: try later
                retryAt = Time.unscaledTime + 60f;
                yield break;
            }
            // For example, "R1_123.jsonl.gz" sends run "R1" and seq "123". With no underscore past
            // the first character, the whole name is the run and the seq is "0".
            string seq = file.Name[..^".jsonl.gz".Length];
            int cut = seq.LastIndexOf('_');
            using (UnityWebRequest req = new UnityWebRequest(GameInfo.Server + "/api/telemetry", "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(data);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/gzip");
                req.SetRequestHeader("X-Install", InstallId);
                req.SetRequestHeader("X-Run", cut > 0 ? seq[..cut] : seq);
                req.SetRequestHeader("X-Seq", cut > 0 ? seq[(cut + 1)..] : "0");
                req.SetRequestHeader("X-Version", GameInfo.Version);
                req.timeout = 60;
                yield return req.SendWebRequest();
                bool ok = req.result == UnityWebRequest.Result.Success;
                if (ok || req.responseCode is 400 or 413)   // rejected for good: drop it rather than loop
                {
                    try { file.Delete(); } catch { }
                }
                // After success the next file goes soon. Any other failure keeps the file and
                // waits 60 s.
                retryAt = Time.unscaledTime + (ok ? 0.5f : 60f);
            }
            sending = false;
        }
    }
}
