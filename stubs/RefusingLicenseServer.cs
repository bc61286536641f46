// Test stand-in for the licence server: an HttpMessageHandler that answers every request with
// 403 Forbidden and counts the requests, so no test reaches a real server or gets a signed reply.
using System.Net;
using System.Net.Http;

namespace Randmenue.Tests.Stubs;

internal sealed class RefusingLicenseServer : HttpMessageHandler
{
    private int requests;

    internal int Requests => Volatile.Read(ref requests);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref requests);
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden) { RequestMessage = request });
    }
}
