/*
 * STAND-IN for the update server: it serves the files of one folder, such as update.json and the
 * package it names, by GET, and answers 404 for anything else. Point the update source setting at
 * its Url.
 */
namespace OneMoreSync.Stubs;

public sealed class UpdateServerStandIn(string folder) : LocalHttpServer
{
    protected override (int, string, byte[]) Answer(string method, string path, byte[] body)
    {
        var file = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(path)));
        return method == "GET" && File.Exists(file)
            ? (200, file.EndsWith(".json") ? "application/json" : "application/octet-stream", File.ReadAllBytes(file))
            : (404, "text/plain", []);
    }
}
