using DaltaVo.Models;
using DaltaVo.Services;

namespace DaltaVo.Tests;

/// <summary>A fresh kaspi_alerts folder with the donation core built on it as MainWindow builds it.</summary>
sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("program-tests-").FullName;
    public AppSettings Settings { get; }
    public DonationService Donations { get; }
    public DonationQueueService Queue { get; }

    public TestFolder(Action<AppSettings>? configure = null)
    {
        Settings = SettingsService.Load(Path);
        configure?.Invoke(Settings);
        Donations = new DonationService(Path, Settings);
        // No alert playback to wait for between queued donations.
        Queue = new DonationQueueService(Donations, Path, (_, _) => Task.CompletedTask);
    }

    /// <summary>Waits until the queue worker has committed the next donation.</summary>
    public Task<ChatItem> NextDonation(Action enqueue) => NextDonation(() => { enqueue(); return Task.CompletedTask; });

    public async Task<ChatItem> NextDonation(Func<Task> enqueue)
    {
        var done = new TaskCompletionSource<ChatItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(ChatItem item) => done.TrySetResult(item);
        Queue.OnDonationProcessed += Handler;
        try { await enqueue(); return await done.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
        finally { Queue.OnDonationProcessed -= Handler; }
    }

    public void Dispose()
    {
        Queue.Dispose();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
