// Stand-in for the tax service's fiscal server, which can't be had here. It serves the core's
// LANLARELWebClient over plain HTTP on 127.0.0.1:<port>: JSON commands at .../cmd, signed
// documents at .../doc (answered with a signed TICKET) and offline packages at .../pck. The
// taxpayer's objects, registrars and operators come from the seed file; everything else (shifts,
// numbers, documents, totals, offline sessions) is built from what the client sends and kept in
// memory. Bodies arrive gzip-compressed and signed with the stand-in signer (StandInSigner.cs).
// Usage: FiscalServer <port> [seed.json]
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var service = new FiscalService(args.Length > 1 ? JsonNode.Parse(File.ReadAllText(args[1])) : null);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
listener.Start();
Console.WriteLine($"FiscalServer listening on http://127.0.0.1:{args[0]}/");

while (true)
{
    var ctx = listener.GetContext();
    try
    {
        Handle(ctx);
    }
    catch (Exception e)
    {
        Console.WriteLine(e);
    }
}

void Handle(HttpListenerContext ctx)
{
    var endpoint = ctx.Request.Url.AbsolutePath.TrimEnd('/').Split('/')[^1];
    int status = 200;
    byte[] answer;
    try
    {
        try
        {
            var ms = new MemoryStream();
            var input = ctx.Request.Headers["Content-Encoding"] == "gzip"
                ? new GZipStream(ctx.Request.InputStream, CompressionMode.Decompress)
                : ctx.Request.InputStream;
            input.CopyTo(ms);
            var body = ms.ToArray();
            answer = endpoint switch
            {
                "cmd" => service.Command(body),
                "doc" => service.Document(body),
                "pck" => service.Package(body),
                _ => throw new Fault(11, "Невідома адреса " + ctx.Request.Url.AbsolutePath),
            };
        }
        catch (Exception e) when (e is not Fault)
        {
            throw new Fault(endpoint == "cmd" ? 11 : 9, e.Message);
        }
    }
    catch (Fault f)
    {
        // The client reads "Код помилки: N" from the body; a missing registrar is a 404 and a
        // missing access a 401, where it takes the second line as the message.
        status = f.Code switch { 1 => 404, 2 => 401, _ => 400 };
        answer = Encoding.UTF8.GetBytes(f.Message);
    }
    Console.WriteLine($"{ctx.Request.Url.AbsolutePath} {status} {(status == 200 ? "" : Encoding.UTF8.GetString(answer).Split('\n')[0])}");
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = status == 200 ? "application/octet-stream" : "text/plain; charset=utf-8";
    ctx.Response.ContentLength64 = answer.Length;
    ctx.Response.OutputStream.Write(answer);
    ctx.Response.Close();
}

/// <summary>
/// A refusal with one of the server's error codes (the client's ServerErrorCode).
/// </summary>
class Fault : Exception
{
    static readonly string[] Names =
    {
        "Ok", "TransactionsRegistrarAbsent", "OperatorAccessToTransactionsRegistrarNotGranted", "InvalidTin",
        "ShiftAlreadyOpened", "ShiftNotOpened", "LastDocumentMustBeZRep", "CheckLocalNumberInvalid",
        "ZRepAlreadyRegistered", "DocumentValidationError", "PackageValidationError", "InvalidQueryParameter",
        "CryptographyError",
    };

    public readonly int Code;

    public Fault(int code, string text) : base($"Код помилки: {code} {Names[code]}\n{text}")
    {
        Code = code;
    }
}
