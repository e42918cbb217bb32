namespace Babe.Services;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Babe.Controls;
using Babe.Models;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.Storage.Pickers;
using Windows.Foundation;

// One tracked download. Notifies every change at once, so the panel's progress
// bar and status text rebind to the live values.
public sealed class DownloadEntry : INotifyPropertyChanged
{
  internal CoreWebView2DownloadOperation? Operation;
  internal TypedEventHandler<CoreWebView2DownloadOperation, object>? StateHandler;
  internal WebPane? Owner;
  internal string? StagingDirectory;

  public string Name { get; set; } = "Download";

  public string? Destination { get; set; }

  public TransferState State { get; set; }

  public long Received { get; set; }

  public long Total { get; set; }

  public string? Error { get; set; }

  public bool Active => State is TransferState.ChoosingDestination or TransferState.Downloading;

  /// <summary>
  /// Capped at 100 in case more bytes arrive than the reported total; 512 of 2048 bytes gives 25.
  /// </summary>
  public double Progress => Total > 0 ? Math.Min(100, Received * 100.0 / Total) : 0;

  /// <summary>
  /// A total of zero or less means the size is unknown, so the bar runs without a fixed value.
  /// </summary>
  public bool Indeterminate => Total <= 0;

  public Visibility ProgressVisibility => State == TransferState.Downloading
    ? Visibility.Visible
    : Visibility.Collapsed;

  public Visibility RevealVisibility => State == TransferState.Completed
    ? Visibility.Visible
    : Visibility.Collapsed;

  public string Glyph => State == TransferState.Completed ? "\uE73E" : "\uE896";

  public string Status => State switch
  {
    TransferState.ChoosingDestination => "Choosing save location…",
    TransferState.Downloading => Total > 0
      ? FormatBytes(Received) + " of " + FormatBytes(Total)
      : FormatBytes(Received) + " downloaded",
    TransferState.Failed => "Failed: " + Error,
    _ => State.ToString(),
  };

  /// <summary>
  /// One decimal at most. For example, 1536 gives "1.5 KB", and 1023 stays "1023 B".
  /// </summary>
  private static string FormatBytes(long bytes) => bytes switch
  {
    >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):0.#} GB",
    >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
    >= 1024L => $"{bytes / 1024.0:0.#} KB",
    _ => bytes + " B",
  };

  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>
  /// An empty property name tells bindings that every property may have changed.
  /// </summary>
  internal void Notify() => PropertyChanged?.Invoke(this, new(string.Empty));

  public void ShowInExplorer()
  {
    if (State == TransferState.Completed && Destination != null)
    {
      // The /select switch opens the folder with the file highlighted. The quotes keep paths with
      // spaces intact.
      _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + Destination + "\"")
      {
        UseShellExecute = true,
      });
    }
  }
}

// Downloads started from a pane's web content. WebView2's own save dialog is
// replaced by the app's picker; the file is fetched into a staging folder
// beside the chosen destination and moved into place when it completes.
public sealed class DownloadManager
{
  private readonly Microsoft.UI.WindowId window;
  private readonly DispatcherQueueTimer timer;

  public DownloadManager(Microsoft.UI.WindowId window, DispatcherQueue dispatcher)
  {
    this.window = window;
    this.timer = dispatcher.CreateTimer();
    this.timer.Interval = TimeSpan.FromMilliseconds(250);

    // Poll progress rather than relying on BytesReceivedChanged.
    this.timer.Tick += (_, _) =>
    {
      // Works on a snapshot, so a change to Entries during the loop does not break enumeration.
      foreach (var entry in this.Entries.Where(
        e => e.State == TransferState.Downloading && e.Operation != null).ToArray())
      {
        try
        {
          entry.Received = entry.Operation!.BytesReceived;
          entry.Total = entry.Operation.TotalBytesToReceive;
          entry.Notify();

          // Poll for completion too, so completion does not depend on
          // StateChanged being raised.
          this.Finish(entry);
        }
        catch (Exception exception)
        {
          entry.State = TransferState.Failed;
          entry.Error = exception.Message;
          Cleanup(entry);
          Detach(entry);
          entry.Notify();
          this.Changed?.Invoke();
        }
      }
    };
    this.timer.Start();
  }

  public event Action? Changed;

  public ObservableCollection<DownloadEntry> Entries { get; } = [];

  public bool HasActive(WebPane pane) =>
    this.Entries.Any(e => e.Owner == pane && e.Active);

  public bool HasActiveTransfers => this.Entries.Any(e => e.Active);

  // One save picker at a time.
  private readonly SemaphoreSlim pickerLock = new(1, 1);

  public async void Start(WebPane owner, CoreWebView2DownloadStartingEventArgs args)
  {
    // WebView2 waits for ResultFilePath or Cancel until the deferral completes in the finally
    // block, so both must be set before then.
    Windows.Foundation.Deferral deferral = args.GetDeferral();
    // Suppresses WebView2's own download UI.
    args.Handled = true;
    DownloadEntry entry = new()
    {
      Owner = owner,
      Name = DownloadNames.Sanitize(args.ResultFilePath),
      Operation = args.DownloadOperation,
    };

    // Newest first. State starts as ChoosingDestination, the enum's zero value.
    this.Entries.Insert(0, entry);
    this.Changed?.Invoke();

    // Queueing the pickers in arrival order presents them one at a time.
    await this.pickerLock.WaitAsync();
    try
    {
      FileSavePicker picker = new(this.window)
      {
        SuggestedFileName = entry.Name,
        SuggestedStartLocation = PickerLocationId.Downloads,
      };

      var chosen = await picker.PickSaveFileAsync();
      if (chosen == null)
      {
        args.Cancel = true;
        entry.State = TransferState.Cancelled;
      }
      else
      {
        entry.Destination = chosen.Path;
        entry.Name = Path.GetFileName(chosen.Path);
        // Staging sits in the destination's folder, so the final move stays on the same volume.
        entry.StagingDirectory = Path.Combine(
          Path.GetDirectoryName(chosen.Path)!,
          ".babe-download-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(entry.StagingDirectory);
        // Finish rebuilds this path from StagingDirectory and Name, so Name must not change after
        // this point.
        args.ResultFilePath = Path.Combine(entry.StagingDirectory, entry.Name);
        entry.State = TransferState.Downloading;

        entry.StateHandler = (_, _) => this.Finish(entry);
        // The handler is kept so Detach can unsubscribe it.
        entry.Operation!.StateChanged += entry.StateHandler;
      }
    }
    catch (Exception exception)
    {
      args.Cancel = true;
      entry.State = TransferState.Failed;
      entry.Error = exception.Message;
      Cleanup(entry);
    }
    finally
    {
      // The lock is released before Finish runs, so the next queued picker is not held up by the
      // move.
      this.pickerLock.Release();
      deferral.Complete();
      entry.Notify();
      this.Changed?.Invoke();

      // The download may already have finished before the handler was
      // attached, so check once directly.
      if (entry.State == TransferState.Downloading)
      {
        this.Finish(entry);
      }
      else
      {
        // For a cancelled or failed entry, clearing Operation also stops the timer from polling
        // it.
        Detach(entry);
      }
    }
  }

  /// <summary>
  /// May be called by the timer, StateChanged and Start. Only an entry still Downloading is
  /// handled, so the first caller to see the final state moves the file and later callers return.
  /// </summary>
  private void Finish(DownloadEntry entry)
  {
    if (entry.State != TransferState.Downloading || entry.Operation == null)
    {
      return;
    }

    try
    {
      if (entry.Operation.State == CoreWebView2DownloadState.InProgress)
      {
        return; // StateChanged can fire while still in progress
      }

      entry.Received = entry.Operation.BytesReceived;
      if (entry.Operation.State == CoreWebView2DownloadState.Completed)
      {
        string staged = Path.Combine(entry.StagingDirectory!, entry.Name);
        // File.Replace needs an existing destination, and File.Move without overwrite throws if
        // one exists.
        if (File.Exists(entry.Destination))
        {
          // Overwrites the existing file the user chose in the picker.
          File.Replace(staged, entry.Destination!, null);
        }
        else
        {
          File.Move(staged, entry.Destination!);
        }

        entry.State = TransferState.Completed;
      }
      else
      {
        // A cancel by the user counts as cancelled; any other interrupt as a failure.
        entry.State = entry.Operation.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled
          ? TransferState.Cancelled
          : TransferState.Failed;
        // Set for a user cancel as well, although Status only shows Error for Failed.
        entry.Error = entry.Operation.InterruptReason.ToString();
      }
    }
    catch (Exception exception)
    {
      entry.State = TransferState.Failed;
      entry.Error = exception.Message;
    }
    finally
    {
      // Once the entry is no longer active, release staging and handlers
      // and tell the panel.
      if (!entry.Active)
      {
        Cleanup(entry);
        Detach(entry);
        entry.Notify();
        this.Changed?.Invoke();
      }
    }
  }

  private static void Detach(DownloadEntry entry)
  {
    try
    {
      if (entry.Operation != null && entry.StateHandler != null)
      {
        entry.Operation.StateChanged -= entry.StateHandler;
      }
    }
    catch (COMException)
    {
    }

    entry.StateHandler = null;
    entry.Operation = null; // stop progress polling
  }

  private static void Cleanup(DownloadEntry entry)
  {
    try
    {
      if (entry.StagingDirectory != null)
      {
        // Recursive, because after a failure the staging folder may still hold a partial file.
        Directory.Delete(entry.StagingDirectory, recursive: true);
      }
    }
    catch (Exception exception)
        when (exception is IOException or UnauthorizedAccessException)
    {
      // Left in the user's folder, where the staging name says what it is.
    }
  }

  public void ClearFinished()
  {
    // Active entries stay, so their transfers keep being tracked.
    foreach (var entry in this.Entries.Where(e => !e.Active).ToArray())
    {
      this.Entries.Remove(entry);
    }

    this.Changed?.Invoke();
  }

  public void Shutdown()
  {
    // Stopped first, so no tick runs against entries being torn down.
    this.timer.Stop();
    foreach (var entry in this.Entries.Where(e => e.Active).ToArray())
    {
      try
      {
        entry.Operation?.Cancel();
      }
      catch (COMException)
      {
      }

      // Marked cancelled even if Cancel threw.
      entry.State = TransferState.Cancelled;
      Cleanup(entry);
      Detach(entry);
    }
  }
}

public enum TransferState
{
  ChoosingDestination,
  Downloading,
  Completed,
  Cancelled,
  Failed,
}
