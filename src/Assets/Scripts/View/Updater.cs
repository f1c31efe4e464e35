/*
 * Checks for an update once at Start and installs one only when Begin is called, both as
 * coroutines on this component. The check reads an offer from the server and keeps its path when
 * the version is newer. Install fetches that path from the same server, tracks progress, and
 * unzips it into a per-version folder, ending in None or Failed.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace LeastCount.View;

/// <summary>
/// Asks the server whether a newer build is on offer and, when told to, downloads it and
/// unpacks it under the persistent data path. <see cref="Changed"/> fires on every move.
/// </summary>
public sealed class Updater : MonoBehaviour
{
    public enum State { None, Available, Downloading, Installing, Failed }

    public State Now { get; private set; }
    public string LatestVersion { get; private set; }
    public float Progress { get; private set; }
    public event Action Changed;

    private string url;

    [Serializable]
    private class Offer { public string version, url; }

    private void Start() => StartCoroutine(Check());

    private IEnumerator Check()
    {
        // With no server set, the state stays None, so Begin never starts an install.
        if (GameInfo.Server == null) yield break;
        using var req = UnityWebRequest.Get(GameInfo.Server + "/api/update");
        yield return req.SendWebRequest();
        if (req.responseCode != 200) yield break;   // 204: no build on offer
        var offer = JsonUtility.FromJson<Offer>(req.downloadHandler.text);
        // Comparison is by System.Version, so 1.10 outranks 1.9; an offer that does not parse, or
        // is not newer, leaves the state at None.
        if (!Version.TryParse(offer.version, out var v) || v <= Version.Parse(GameInfo.Version)) yield break;
        LatestVersion = offer.version;
        url = offer.url;
        Set(State.Available);
    }

    /// <summary>Downloads and unpacks the offered build.</summary>
    public void Begin()
    {
        // Failed is accepted so a broken download or unpack can be retried. Install sets
        // Downloading before its first yield, so a second call made mid-install does nothing.
        if (Now == State.Available || Now == State.Failed) StartCoroutine(Install());
    }

    private IEnumerator Install()
    {
        Progress = 0;
        Set(State.Downloading);
        using var req = UnityWebRequest.Get(GameInfo.Server + url);
        var op = req.SendWebRequest();
        while (!op.isDone)
        {
            if (req.downloadProgress > Progress) { Progress = req.downloadProgress; Changed?.Invoke(); }
            yield return null;
        }
        if (req.result != UnityWebRequest.Result.Success) { Set(State.Failed); yield break; }
        Progress = 1;
        Set(State.Installing);
        try
        {
            string dir = Path.Combine(Application.persistentDataPath, "Updates", LatestVersion);
            // The whole zip is held in memory; extracting with overwrite on replaces files left by
            // an earlier attempt at the same version.
            using (var zip = new ZipArchive(new MemoryStream(req.downloadHandler.data))) zip.ExtractToDirectory(dir, true);
            Debug.Log("[LeastCount] Update " + LatestVersion + " unpacked into " + dir);
            Set(State.None);   // installed: nothing more on offer
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[LeastCount] Update failed: " + ex.Message);
            Set(State.Failed);
        }
    }

    private void Set(State s)
    {
        Now = s;
        Changed?.Invoke();
    }
}
