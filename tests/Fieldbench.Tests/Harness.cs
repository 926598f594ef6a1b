using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Fieldbench.App.ViewModels;

namespace Fieldbench.Tests;

/// <summary>Records the windows a view model asks for.</summary>
public sealed class FakeDialogs : IDialogService
{
    public List<object> Shown { get; } = new();
    public List<(string Title, string Message)> Messages { get; } = new();
    public void ShowNewConnection(NewConnectionViewModel vm) => Shown.Add(vm);
    public void ShowScan(ScanViewModel vm) => Shown.Add(vm);
    public void ShowImport(ImportReviewViewModel vm) => Shown.Add(vm);
    public void ShowMessage(string title, string message) => Messages.Add((title, message));
}

public static class Harness
{
    /// <summary>Lets the UI thread run until the condition holds (or fails the test after a while).</summary>
    public static async Task Until(Func<bool> condition, int ms = 8000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > ms) throw new TimeoutException("condition not met");
            await Task.Delay(10);
        }
    }

    public static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));
}
