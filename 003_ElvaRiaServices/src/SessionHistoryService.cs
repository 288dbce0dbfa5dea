/*
 * Records one history entry per finished remote session. The constructor starts loading the JSON
 * file and subscribes to SessionService events. When the session becomes Active, the peer, role,
 * type and start time are captured. While acting as controller, the latest frame is kept as a
 * JPEG. On close, the captured values go to SaveEntryAsync, which writes a thumbnail, replaces any
 * earlier entry for the same peer, keeps the newest 50 and rewrites the file. _entriesGate orders
 * the load and the saves.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;
using ElvaRia.Core.Enums;
using ElvaRia.Core.Models;

namespace ElvaRia.Services;

/// <summary>
/// Mantém histórico das últimas 50 sessões remotas concluídas.
/// Persiste em %AppData%\ElvaRia\session_history.json.
/// Thumbnails (JPEG) salvas em %AppData%\ElvaRia\thumbnails\.
/// </summary>
public sealed class SessionHistoryService
{
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElvaRia");

    private static readonly string ThumbDir = Path.Combine(DataDir, "thumbnails");
    private static readonly string HistFile = Path.Combine(DataDir, "session_history.json");
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Guards _lastJpeg, which the frame handler and the close handler may touch from different
    /// threads.
    /// </summary>
    private readonly object _jpegLock = new();
    // One load or save at a time changes the list and writes the file.
    private readonly SemaphoreSlim _entriesGate = new(1, 1);
    private readonly SessionService _sessions;
    private readonly ILogger<SessionHistoryService> _log;

    private List<SessionHistoryEntry> _entries = new();
    private string? _capturedPeerId;
    private string? _capturedRole;
    private string? _capturedType;
    private DateTimeOffset _capturedStart;
    private byte[]? _lastJpeg;

    /// <summary>
    /// Exposes the live list. LoadAsync replaces it as a whole.
    /// </summary>
    public IReadOnlyList<SessionHistoryEntry> Entries => _entries;

    public event EventHandler? HistoryChanged;

    public SessionHistoryService(SessionService sessions, ILogger<SessionHistoryService> log)
    {
        _sessions = sessions;
        _log = log;

        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(ThumbDir);

        // Not awaited. LoadAsync logs its own failures, and Entries stays empty until it finishes.
        _ = LoadAsync();

        _sessions.FrameReceived += OnFrame;
        _sessions.StateChanged += OnStateChanged;
        _sessions.SessionClosed += OnSessionClosed;
    }

    private void OnFrame(object? sender, Core.DTOs.ScreenFramePayload frame)
    {
        // Only the controller side keeps thumbnails.
        if (_sessions.Role != SessionRole.Controller) return;
        // A frame whose data is not valid base64 is dropped, and the previous JPEG stays.
        try { lock (_jpegLock) { _lastJpeg = Convert.FromBase64String(frame.Data); } }
        catch { }
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Every StateChanged seen in Active with a role and peer overwrites the captured values,
        // including the start time.
        if (_sessions.State == SessionState.Active &&
            _sessions.Role != SessionRole.None &&
            !string.IsNullOrEmpty(_sessions.PeerPublicId))
        {
            _capturedPeerId = _sessions.PeerPublicId;
            _capturedRole   = _sessions.Role.ToString();
            _capturedType   = _sessions.SessionType ?? "";
            _capturedStart  = DateTimeOffset.UtcNow;
        }
    }

    private void OnSessionClosed(object? sender, EventArgs e)
    {
        // A close with no captured Active session records nothing.
        if (string.IsNullOrEmpty(_capturedPeerId) || _capturedStart == default) { _capturedPeerId = null; return; }

        var peerId = _capturedPeerId;
        var role   = _capturedRole!;
        var type   = _capturedType!;
        var start  = _capturedStart;
        byte[]? jpeg;
        // Taking and clearing the JPEG under the lock means a frame that arrives later starts
        // fresh instead of joining this entry.
        lock (_jpegLock) { jpeg = _lastJpeg; _lastJpeg = null; }
        _capturedPeerId = null; _capturedRole = null; _capturedType = null;
        _capturedStart  = default;

        // Fire-and-forget; the captured fields are already cleared, so the next session can start
        // capturing at once.
        _ = SaveEntryAsync(peerId, role, type, start, jpeg);
    }

    private async Task SaveEntryAsync(
        string peerId, string role, string type,
        DateTimeOffset start, byte[]? jpeg)
    {
        var entry = new SessionHistoryEntry
        {
            PeerPublicId = peerId,
            Role = role,
            SessionType = type,
            StartedAt = start,
            EndedAt = DateTimeOffset.UtcNow
        };

        if (jpeg is { Length: > 0 })
        {
            // The thumbnail file is named after the entry's Id, so it is unique to this entry.
            var thumbPath = Path.Combine(ThumbDir, entry.Id + ".jpg");
            try
            {
                await File.WriteAllBytesAsync(thumbPath, jpeg);
                entry.ThumbnailPath = thumbPath;
            }
            catch (Exception ex) { _log.LogWarning(ex, "Falha ao salvar thumbnail da sessão {Id}", entry.Id); }
        }

        // Nothing up to the release throws: PersistAsync logs its own failures.
        await _entriesGate.WaitAsync();
        // Keeps one entry per peer, ignoring case. If "ab" ends a session and later "AB" does,
        // only the newer entry remains and the old thumbnail is deleted.
        var existing = _entries.FirstOrDefault(e =>
            string.Equals(e.PeerPublicId, peerId, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            _entries.Remove(existing);
            if (!string.IsNullOrEmpty(existing.ThumbnailPath))
                try { File.Delete(existing.ThumbnailPath); } catch { }
        }

        _entries.Insert(0, entry);
        // Newest entries sit at index 0, so with 51 entries the single one removed is the oldest.
        if (_entries.Count > 50) _entries.RemoveRange(50, _entries.Count - 50);

        await PersistAsync();
        _entriesGate.Release();
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadAsync()
    {
        // Taken before the constructor returns, so a save waits for the load.
        await _entriesGate.WaitAsync();
        try
        {
            if (!File.Exists(HistFile)) return;
            var json = await File.ReadAllTextAsync(HistFile);
            // A file holding JSON null loads as an empty list.
            var loaded = JsonSerializer.Deserialize<List<SessionHistoryEntry>>(json) ?? new();

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var deduped = new List<SessionHistoryEntry>(loaded.Count);
            foreach (var entry in loaded)
            {
                if (string.IsNullOrEmpty(entry.PeerPublicId)) continue;
                // Saves insert at index 0, so the file lists newest first; keeping the first entry
                // per peer keeps the newest.
                if (!seen.Add(entry.PeerPublicId))
                {
                    if (!string.IsNullOrEmpty(entry.ThumbnailPath))
                        try { File.Delete(entry.ThumbnailPath); } catch { }
                    continue;
                }
                deduped.Add(entry);
            }

            _entries = deduped;
            // The file is rewritten only when entries were dropped.
            if (deduped.Count < loaded.Count)
                await PersistAsync();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Falha ao carregar histórico de sessões");
            // After a failed load the history starts empty, and the next save overwrites the file.
            _entries = new();
        }
        finally { _entriesGate.Release(); }

        // Not reached when the file is missing, because that return leaves through the finally
        // block.
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task PersistAsync()
    {
        try
        {
            // Serialises the whole list. Callers hold _entriesGate, so the list does not change
            // meanwhile.
            var json = JsonSerializer.Serialize(_entries, JsonOpts);
            await File.WriteAllTextAsync(HistFile, json);
        }
        catch (Exception ex) { _log.LogWarning(ex, "Falha ao persistir histórico de sessões"); }
    }
}
