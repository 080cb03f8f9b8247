/*
 * Wraps a LogFileTailer that finds Power.log through HearthstoneInstall.FindPowerLog with the
 * optional folder override and raises LineReceived for each line it reads; Inject raises the same
 * event directly.
 */
namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Power.log を追い続け、読んだ行をイベントに流す。
/// </summary>
public sealed class PowerLogFeed
{
    private readonly LogFileTailer _tailer;

    public event Action<string>? LineReceived;

    /// <summary>今読んでいるログのフォルダ。未特定なら null。</summary>
    public string? CurrentLogDirectory =>
        _tailer.CurrentPath is { } p ? Path.GetDirectoryName(p) : null;

    public PowerLogFeed(string? logDirOverride = null)
    {
        _tailer = new LogFileTailer(
            () => HearthstoneInstall.FindPowerLog(logDirOverride),
            line => LineReceived?.Invoke(line));
    }

    public void Start() => _tailer.Start();

    public Task StopAsync() => _tailer.StopAsync();

    /// <summary>テスト用: 行を普通に処理させる。</summary>
    public void Inject(string line) => LineReceived?.Invoke(line);
}
