/*
 * Buffers incoming event objects in memory and hands them out in bounded batches. Only the latest
 * "roomUser" event is kept; "chat" events go to a 100-slot channel that drops the oldest. All
 * other events go to a 1000-slot channel and raise a loss flag when full. Drain fills a pending
 * array to at most 80 items and about 55000 UTF-8 bytes.
 */
using System.Text;
using System.Threading.Channels;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

internal sealed class TikFinityEventBuffer
{
    /// <summary>
    /// TryWrite does not wait in Wait mode; it returns false when the channel is full, so Add sets
    /// the loss flag for social events.
    /// </summary>
    private readonly Channel<JObject> _social = Channel.CreateBounded<JObject>(
        new BoundedChannelOptions(1000) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// With DropOldest, writes always succeed and older chat messages are discarded silently,
    /// without a loss flag.
    /// </summary>
    private readonly Channel<JObject> _chat = Channel.CreateBounded<JObject>(
        new BoundedChannelOptions(100) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.DropOldest });
    private int _lost;
    private JObject? _audience;

    public int SocialCount => _social.Reader.Count;
    public bool HasLoss => Volatile.Read(ref _lost) != 0;
    public void MarkLost() => Interlocked.Exchange(ref _lost, 1);
    public bool TakeLoss() => Interlocked.Exchange(ref _lost, 0) != 0;

    public void Add(JObject value)
    {
        if ((string)value["event"]! == "roomUser")
        {
            Interlocked.Exchange(ref _audience, value);
            return;
        }
        if ((string)value["event"]! == "chat") _chat.Writer.TryWrite(value);
        else if (!_social.Writer.TryWrite(value)) MarkLost();
    }

    public void Drain(JArray pending)
    {
        // The audience snapshot is added only while there is room, and is taken out only then, so
        // a full batch leaves it for the next drain.
        if (pending.Count < 80)
        {
            var latest = Interlocked.Exchange(ref _audience, null);
            if (latest is not null) pending.Add(latest);
        }
        var bytes = Encoding.UTF8.GetByteCount(pending.ToString(Newtonsoft.Json.Formatting.None));
        // Each item counts its compact JSON size plus 1 byte. An item over 55000 bytes on its own
        // is discarded, and flagged only for social events; a fitting item that would overflow the
        // batch stops the loop and stays queued.
        void Take(ChannelReader<JObject> reader, int limit, bool metrics)
        {
            while (pending.Count < limit && reader.TryPeek(out var item))
            {
                var size = Encoding.UTF8.GetByteCount(item.ToString(Newtonsoft.Json.Formatting.None)) + 1;
                if (size > 55000)
                {
                    reader.TryRead(out _);
                    if (metrics) MarkLost();
                    continue;
                }
                if (bytes + size > 55000 || !reader.TryRead(out var next)) break;
                pending.Add(next);
                bytes += size;
            }
        }
        // Social events get up to 64 slots while chat is waiting, so 16 are left for chat, and
        // then social events fill what remains. Example: with an empty batch, 200 social and 5
        // chat events queued, the batch takes 64 social, 5 chat, then 11 more social.
        Take(_social.Reader, _chat.Reader.Count > 0 ? 64 : 80, true);
        Take(_chat.Reader, 80, false);
        Take(_social.Reader, 80, true);
    }
}
