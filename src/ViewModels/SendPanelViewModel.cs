/*
 * Turns a typed payload into bytes, appends the chosen checksum and hands the result to the
 * session's SendAsync, either once or in a loop. Send is the single entry point: it builds bytes
 * through Build (Parse, then Checksums.Append), records the text among the recent payloads, and in
 * cyclic mode keeps the loop's token source in _cyclic. StopCyclic, unchecking IsCyclic or running
 * Send again ends that loop. Parse and send errors land in PayloadError. Favorites are loaded from
 * a file at construction and saved back whenever one is added.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Modbus;
using Fieldbench.Core.Profiles;

namespace Fieldbench.App.ViewModels;

/// <summary>Sends a hand-typed payload (hex or ASCII, with an optional checksum), once or cyclically.</summary>
public partial class SendPanelViewModel : ObservableObject
{
    /// <summary>
    /// Most payloads Remember keeps; anything past this count is trimmed from the end.
    /// </summary>
    private const int RecentLimit = 6;
    private readonly SessionViewModel _session;
    private readonly string _favoritesPath;
    /// <summary>
    /// Token source of the running cyclic loop, or null when none runs; a loop compares it with its
    /// own source to learn whether it is still current.
    /// </summary>
    private CancellationTokenSource? _cyclic;

    public SendPanelViewModel(SessionViewModel session, string? favoritesPath = null)
    {
        _session = session;
        _favoritesPath = favoritesPath ?? FavoriteStore.DefaultPath;
        foreach (var f in FavoriteStore.Load(_favoritesPath)) Favorites.Add(f);
    }

    public ChecksumMode[] ChecksumModes { get; } = { ChecksumMode.None, ChecksumMode.Crc16, ChecksumMode.Lrc };
    public ObservableCollection<FavoriteFrame> Favorites { get; } = new();
    public ObservableCollection<string> RecentPayloads { get; } = new();

    [ObservableProperty] private bool _isHexMode = true;
    [ObservableProperty] private ChecksumMode _selectedChecksum = ChecksumMode.None;
    [ObservableProperty] private bool _isCyclic;
    [ObservableProperty] private int _cyclicIntervalMs = 1000;
    [ObservableProperty] private bool _isCyclicRunning;
    [ObservableProperty] private string _payload = "";
    [ObservableProperty] private string? _payloadError;

    partial void OnIsCyclicChanged(bool value)
    {
        // Unchecking cyclic mode ends a running loop at once rather than after its current wait.
        if (!value) StopCyclic();
    }

    /// <summary>The payload's bytes: pairs of hex digits (spaces allowed) or the ASCII text.</summary>
    public static byte[]? Parse(string text, bool hex, out string? error)
    {
        error = null;
        // Whitespace-only text counts as empty in both modes, so an ASCII payload of only spaces
        // is rejected too.
        if (string.IsNullOrWhiteSpace(text)) { error = "Enter a payload."; return null; }
        if (!hex) return Encoding.ASCII.GetBytes(text);
        // Whitespace is dropped anywhere, not just between pairs: "01 03 0 0" becomes "010300",
        // three bytes.
        var digits = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
        if (digits.Length % 2 != 0) { error = "Hex needs pairs of digits."; return null; }
        // Upper and lower case both pass; the message names the first bad character, so "0G"
        // reports G.
        if (!digits.All(Uri.IsHexDigit)) { error = "Not a hex digit: " + digits.First(c => !Uri.IsHexDigit(c)); return null; }
        return Convert.FromHexString(digits);
    }

    /// <summary>Sends once, starts a cyclic send, or (run again while one runs) stops it.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Send()
    {
        // Concurrent executions are allowed so a second Send can run while a cyclic loop awaits
        // its delay, and it lands here to stop that loop.
        if (IsCyclicRunning) { StopCyclic(); return; }
        var bytes = Build(Payload, IsHexMode, SelectedChecksum);
        if (bytes == null) return;
        Remember(Payload);
        if (!IsCyclic) { await SendBytes(bytes); return; }
        // The local cts ties this loop to its own source even after _cyclic is cleared or replaced
        // by a newer loop.
        var cts = _cyclic = new CancellationTokenSource();
        IsCyclicRunning = true;
        // The loop also ends when a send fails, leaving the error in PayloadError.
        while (!cts.IsCancellationRequested && await SendBytes(bytes))
        {
            // The interval is floored at 10 ms, so 0 or a negative value still waits 10 ms.
            try { await Task.Delay(Math.Max(10, CyclicIntervalMs), cts.Token); }
            catch (OperationCanceledException) { break; }
        }
        // Resets state only if this loop still owns _cyclic, so an old loop that finishes late
        // cannot stop a newer one.
        if (_cyclic == cts) StopCyclic();
    }

    public void StopCyclic()
    {
        // Cancelling wakes the loop's pending Task.Delay, which then exits through its catch.
        _cyclic?.Cancel();
        _cyclic = null;
        IsCyclicRunning = false;
    }

    private byte[]? Build(string payload, bool hex, ChecksumMode checksum)
    {
        var bytes = Parse(payload, hex, out var error);
        PayloadError = error;
        return bytes == null ? null : Checksums.Append(bytes, checksum);
    }

    private async Task<bool> SendBytes(byte[] bytes)
    {
        try
        {
            await _session.SendAsync(bytes);
            // A successful send clears an earlier error.
            PayloadError = null;
            return true;
        }
        catch (Exception e)
        {
            PayloadError = e.Message;
            return false;
        }
    }

    private void Remember(string payload)
    {
        // Removing first moves a repeated payload to the front instead of listing it twice.
        RecentPayloads.Remove(payload);
        RecentPayloads.Insert(0, payload);
        while (RecentPayloads.Count > RecentLimit) RecentPayloads.RemoveAt(RecentLimit);
    }

    [RelayCommand] private void UseRecent(string payload) => Payload = payload;

    [RelayCommand]
    private void SaveFavorite()
    {
        if (Parse(Payload, IsHexMode, out var error) == null) { PayloadError = error; return; }
        var name = Payload.Trim();
        // The display name is the first 16 characters plus an ellipsis; the full trimmed text is
        // stored as the payload.
        if (name.Length > 16) name = name[..16] + "…";
        Favorites.Add(new FavoriteFrame(name, Payload.Trim(), IsHexMode, SelectedChecksum));
        FavoriteStore.Save(_favoritesPath, Favorites);
    }

    [RelayCommand]
    private async Task SendFavorite(FavoriteFrame favorite)
    {
        // Uses the favorite's own mode and checksum, not the panel's settings, and does not touch
        // the recent list or cyclic sending.
        var bytes = Build(favorite.Payload, favorite.IsHex, favorite.Checksum);
        if (bytes != null) await SendBytes(bytes);
    }
}
