/*
 * Polls a log file, re-chosen by a callback on every pass, and hands each complete non-empty line
 * to a handler on a background task. Start launches a single loop, and StopAsync cancels it, waits
 * for it and resets the fields so Start can run again. The read offset and the partial-line buffer
 * live only inside the loop.
 */
using System.Text;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Line-based tailer: resolves the current log file via a callback (e.g. highest Logs/&lt;session&gt;/
/// folder), polls for appended bytes, hands each complete line to the handler.
/// </summary>
public sealed class LogFileTailer
{
  private readonly Func<string?> _pathResolver;
  private readonly Action<string> _onLine;
  private CancellationTokenSource? _cts;
  private Task? _loop;

  public LogFileTailer(Func<string?> pathResolver, Action<string> onLine)
  {
    _pathResolver = pathResolver;
    _onLine = onLine;
  }

  public string? CurrentPath { get; private set; }

  public void Start()
  {
    // A second Start while the loop exists is ignored.
    if (_loop != null) return;
    _cts = new CancellationTokenSource();
    _loop = Task.Run(() => RunAsync(_cts.Token));
  }

  public async Task StopAsync()
  {
    if (_cts == null) return;
    _cts.Cancel();
    try { if (_loop != null) await _loop; }
    catch (OperationCanceledException) { }
    _cts.Dispose();
    _cts = null;
    _loop = null;
  }

  private async Task RunAsync(CancellationToken ct)
  {
    long position = 0;
    var carry = new StringBuilder();

    while (!ct.IsCancellationRequested)
    {
      try
      {
        var path = _pathResolver();
        if (path == null || !File.Exists(path))
        {
          await Task.Delay(2000, ct);
          continue;
        }

        if (path != CurrentPath)
        {
          CurrentPath = path;
          // Any path change, including the first file seen, starts at the file's current end, so
          // lines already written are skipped.
          position = new FileInfo(path).Length; // new session folder → start at end
          carry.Clear();
        }

        var size = new FileInfo(path).Length;
        // A file that shrank below the saved offset is reread from its start.
        if (size < position) { position = 0; carry.Clear(); } // truncated / rotated

        if (size > position)
        {
          using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
          fs.Seek(position, SeekOrigin.Begin);
          using var reader = new StreamReader(fs, Encoding.UTF8);
          var text = await reader.ReadToEndAsync(ct);
          // The offset is taken from the stream after reading to its end, so the next pass resumes
          // exactly where this one stopped.
          position = fs.Position;

          carry.Append(text);
          var s = carry.ToString();
          int nl;
          // Example: a buffer holding "a\r\nb" emits line "a" and keeps "b" until a later pass
          // brings its newline.
          while ((nl = s.IndexOf('\n')) >= 0)
          {
            var line = s[..nl].TrimEnd('\r');
            if (line.Length > 0) _onLine(line);
            s = s[(nl + 1)..];
          }
          carry.Clear();
          carry.Append(s);
        }

        await Task.Delay(500, ct);
      }
      catch (OperationCanceledException) { break; }
      catch
      {
        // Any other error, such as an I/O failure, waits and retries with the same offset. A
        // cancellation during this wait escapes the loop, and StopAsync absorbs it.
        await Task.Delay(1500, ct);
      }
    }
  }
}
