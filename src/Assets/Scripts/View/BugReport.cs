/*
 * Collects a report for bug or feedback submission as plain text, and keeps a rolling log of
 * recent errors to include in it. Init hooks Unity's log callback once, so later errors, asserts
 * and exceptions land in a capped shared list. Text builds the report from the game state and that
 * list. SaveLocal writes the text to a timestamped file under Folder. Send is a coroutine that
 * posts a JSON payload to the configured server and reports the outcome through a callback. Where
 * gives a short location string that the payload uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace LeastCount.View;

/// <summary>Bug reports and the error log. Errors, asserts and exceptions that get logged
/// are kept so a report carries them too. A report always goes on disk; it is only sent
/// when a server is configured.</summary>
public static class BugReport
{
    /// <summary>
    /// Cap on kept errors; once the list passes this, the oldest entry is dropped.
    /// </summary>
    private const int MaxErrors = 40;
    /// <summary>
    /// Shared by OnLog, which fills it, and Build, which reads it.
    /// </summary>
    private static readonly List<string> errors = new();

    public static void Init()
    {
        // -= then += so we never subscribe twice across domain reloads
        Application.logMessageReceived -= OnLog;
        Application.logMessageReceived += OnLog;
    }

    /// <summary>
    /// Filters log messages down to errors, asserts and exceptions. Each entry is stamped with the
    /// time of day and has trailing whitespace trimmed, so an empty stack leaves no blank tail.
    /// When the 41st entry arrives, the count is 41 and index 0 is removed, leaving the newest 40.
    /// </summary>
    private static void OnLog(string message, string stack, LogType type)
    {
        if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) return;
        errors.Add($"[{DateTime.Now:HH:mm:ss}] {type}: {message}\n{stack}".TrimEnd());
        if (errors.Count > MaxErrors) errors.RemoveAt(0);
    }

    public static string Folder => System.IO.Path.Combine(Application.persistentDataPath, "BugReports");

    /// <summary>Everything a report could want, as plain text: install and system, the run
    /// (hands, hp, purse, bots, drinks, relics, curses, every action in order), the full
    /// game log, and the error log. PlayerPrefs is not included.</summary>
    public static string Text(Game g) => Build(g, true, int.MaxValue);

    /// <summary>
    /// With gameLog false, the game log section is left out and only the last three errors are
    /// printed, while the header still gives the full error count. The actions argument limits the
    /// action list to the newest entries.
    /// </summary>
    private static string Build(Game g, bool gameLog = true, int actions = int.MaxValue)
    {
        var b = new StringBuilder();
        b.AppendLine("Bizarre Lounge bug report");
        b.AppendLine($"Version {GameInfo.DisplayVersion} ({GameInfo.Version}) · {DateTime.Now:yyyy-MM-dd HH:mm:ss} · {SystemInfo.operatingSystem} · {Screen.width}×{Screen.height}");
        b.AppendLine($"Fast Mode {(Settings.FastMode ? "on" : "off")} · Player log: {Application.consoleLogPath}");
        b.AppendLine();

        // A null game is treated as being on the title screen, so only the install, system and
        // error sections appear.
        if (g == null)
            b.AppendLine("No run in progress.");
        else
        {
            var s = g.S;
            b.AppendLine("== Run ==");
            b.AppendLine($"Seed {g.Rng.Seed}{(g.IsTutorial ? " (tutorial)" : "")} · Round {s.Round} · {s.Phase}" +
                         (s.Phase == Phase.Round && g.R != null ? $" · Turn {g.R.TurnNumber} · Gate Rank {Card.RankLabel(g.R.GateRank)} · top Discard {g.R.TopDiscard}" : ""));
            b.AppendLine($"You: HP {s.PlayerHp}/{s.PlayerMaxHp} · ${s.Money} · Hand size {g.PlayerHandSize} · Show Limit {g.ShowThreshold} · Ante {g.Ante}");
            if (s.Phase == Phase.Round)
                b.AppendLine($"Hand: {string.Join(" ", g.Hand)} = {g.PlayerHandSum()}");
            b.AppendLine("Bots: " + string.Join(", ", s.Players.Where(p => p.IsBot)
                .Select(p => $"{p.Name} {p.Hp}/{p.MaxHp}" + (s.Phase == Phase.Round ? $" ({p.Hand.Count} Cards)" : ""))));
            b.AppendLine("Relics: " + List(s.Relics.Select(r => r.Name)));
            b.AppendLine("Joker pile: " + List(s.JokerPile.Select(j => j.Name)));
            b.AppendLine("Drinks: " + List(s.Drinks.Select(d => d.Name)));
            b.AppendLine("Curses: " + List(s.Debuffs.Select(d => d.Def.Name)) + $" · next: {g.NextCurse?.Name ?? "none"} (Round {g.NextCurseRound})");
            // A natural joker prints on its own. Other changes get + or − before the rank, and
            // only additions carry a suit symbol.
            b.AppendLine("Deck changes: " + List(s.DeckMods.Select(m => m.NaturalJoker ? "+Natural Joker"
                : (m.Add ? "+" : "−") + Card.RankLabel(m.Rank) + (m.Add ? Card.SuitSymbol(m.Suit) : "")))
                + (s.Lightens.Count > 0 ? " · Lighten " + string.Join(", ", s.Lightens.Select(kv => $"{Card.RankLabel(kv.Key)}×{kv.Value}")) : "")
                + (s.Paints.Count > 0 ? " · Paint " + string.Join(", ", s.Paints.Select(kv => $"{Card.RankLabel(kv.Key)}→{Card.SuitSymbol(kv.Value)}")) : ""));
            b.AppendLine();
            // Example: actions 10 with 25 recorded gives shown 10, a "last 10 of 25" header, and
            // Skip(15) to print the newest ten in order.
            int shown = Math.Min(actions, g.Actions.Count);
            b.AppendLine(shown < g.Actions.Count
                ? $"== Your actions (the last {shown} of {g.Actions.Count}) =="
                : $"== Your actions ({g.Actions.Count}) ==");
            foreach (var a in g.Actions.Skip(g.Actions.Count - shown)) b.AppendLine(a);
            if (gameLog)
            {
                b.AppendLine();
                b.AppendLine($"== Game log ({g.Log.Count}) ==");
                foreach (var l in g.Log) b.AppendLine(l.Text);
            }
        }

        b.AppendLine();
        // Math.Max keeps the skip count at zero or above when fewer than three errors exist.
        var shownErrors = gameLog ? errors : errors.Skip(Math.Max(0, errors.Count - 3)).ToList();
        b.AppendLine($"== Errors ({errors.Count}) ==");
        foreach (var e in shownErrors) b.AppendLine(e);
        return b.ToString();
    }

    private static string List(IEnumerable<string> items) { var l = items.ToList(); return l.Count > 0 ? string.Join(", ", l) : "none"; }

    /// <summary>
    /// The optional message goes before the report text, followed by a blank line. The file name
    /// uses the second-level timestamp plus the seed when there is a run. Returns the written path,
    /// or null after logging a warning if any IO step throws.
    /// </summary>
    public static string SaveLocal(string text, string message, Game g)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Folder);
            string path = System.IO.Path.Combine(Folder, $"bug-{DateTime.Now:yyyyMMdd-HHmmss}" +
                (g != null ? $"-seed{g.Rng.Seed}" : "") + ".txt");
            System.IO.File.WriteAllText(path, (string.IsNullOrWhiteSpace(message) ? "" : "Message: " + message + "\n\n") + text,
                Encoding.UTF8);
            return path;
        }
        catch (Exception ex) { Debug.LogWarning("[LeastCount] Bug report save failed: " + ex.Message); return null; }
    }

    /// <summary>POST the report to the configured server; done(true) on success. A failed
    /// send is logged here but never undoes the local file.</summary>
    public static IEnumerator Send(bool bug, string message, string report, Game g, Action<bool> done)
    {
        // With no server configured, the callback gets false at once and nothing is sent.
        if (GameInfo.Server == null) { done?.Invoke(false); yield break; }
        var payload = new Payload
        {
            kind = bug ? "bug" : "feedback",
            install = PlayRecorder.InstallId,
            version = GameInfo.Version,
            where = Where(g),
            system = $"{SystemInfo.operatingSystem} · {Screen.width}×{Screen.height}",
            seed = g != null ? g.Rng.Seed.ToString() : "",
            message = message ?? "",
            report = report ?? "",
        };
        // The using declaration disposes the request when the coroutine ends, including after the
        // yield below.
        using var req = new UnityWebRequest(GameInfo.Server + "/api/report", "POST");
        req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload)));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");
        // Timeout is in seconds; a timed-out request ends as a non-success result.
        req.timeout = 30;
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success)
            Debug.LogWarning("[LeastCount] Report not sent: " + req.error);
        // done receives true only for Result.Success. Connection, protocol and data errors all
        // give false.
        done?.Invoke(req.result == UnityWebRequest.Result.Success);
    }

    /// <summary>Where the player was.</summary>
    public static string Where(Game g)
    {
        // Matches Build's header: a null game means the title screen, and turn detail appears only
        // mid-round.
        if (g == null) return "Title";
        var s = g.S;
        return s.Phase == Phase.Round && g.R != null
            ? $"Round {s.Round}, Turn {g.R.TurnNumber}"
            : $"Round {s.Round} ({s.Phase})";
    }

    /// <summary>
    /// JsonUtility only serializes public fields of a [Serializable] type, which is why these are
    /// fields and not properties.
    /// </summary>
    [Serializable]
    private sealed class Payload
    {
        public string kind, install, version, where, system, seed, message, report;
    }
}
