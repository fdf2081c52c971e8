// Stand-in for the licence servers (the managed activation check and the cloud key renewal), which
// cannot be reached here. It always refuses: every request gets 403 with an inactive
// subscription, so nothing it answers can pass the licence check. Only the tests use it.
using System.Net;
using System.Text;

namespace DaltaVo.Services;

internal sealed class RefusingLicenceServer : HttpMessageHandler
{
    public int Requests { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Requests++;
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            Content = new StringContent("{\"error\":\"subscription_inactive\"}", Encoding.UTF8, "application/json")
        });
    }
}
