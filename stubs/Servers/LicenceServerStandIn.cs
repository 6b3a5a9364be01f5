/*
 * STAND-IN for the licence service: it answers every activation and release with a refusal, so
 * no key is ever activated through it. Point the Core at it with its Url.
 */
using System.Text;

namespace OneMoreSync.Stubs;

public sealed class LicenceServerStandIn : LocalHttpServer
{
    public int Requests { get; private set; }

    protected override (int, string, byte[]) Answer(string method, string path, byte[] body)
    {
        Requests++;
        return (403, "application/json", Encoding.UTF8.GetBytes(
            """{"error":"refused","message":"This licence service stand-in activates no keys."}"""));
    }
}
