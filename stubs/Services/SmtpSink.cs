// Stand-in SMTP server: a sink on 127.0.0.1 that accepts every mail and keeps it in memory (GET /test/mail), sending
// nothing on. It speaks what System.Net.Mail.SmtpClient uses without TLS or AUTH (so the product's Ssl setting must
// be false): EHLO/HELO, MAIL, RCPT, DATA, RSET, NOOP and QUIT.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ServicesStandIn;

public sealed record Mail(int Id, string From, string[] To, DateTimeOffset AtUtc, string Data);

public sealed class SmtpSink(int port) : BackgroundService
{
    private int _ids;

    public ConcurrentQueue<Mail> Mails { get; } = new();

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            while (true)
                _ = Serve(await listener.AcceptTcpClientAsync(stop), stop);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task Serve(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        string? from = null;
        var to = new List<string>();
        try
        {
            await writer.WriteLineAsync("220 127.0.0.1 SMTP stand-in");
            while (await reader.ReadLineAsync(stop) is { } line)
            {
                var verb = line.Split(' ', 2)[0].ToUpperInvariant();
                if (verb is "EHLO" or "HELO")
                    await writer.WriteLineAsync("250 127.0.0.1");
                else if (line.StartsWith("MAIL FROM:", StringComparison.OrdinalIgnoreCase))
                {
                    (from, to) = (Address(line[10..]), []);
                    await writer.WriteLineAsync("250 OK");
                }
                else if (line.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase))
                {
                    if (from is not null) to.Add(Address(line[8..]));
                    await writer.WriteLineAsync(from is null ? "503 MAIL first" : "250 OK");
                }
                else if (verb == "DATA" && to.Count > 0)
                {
                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    // ReadLineAsync also ends a line at a bare CR or LF, unlike SMTP, where only
                    // CRLF ends one. Each line is stored with CRLF, so the kept Data has CRLF line
                    // breaks only.
                    while (await reader.ReadLineAsync(stop) is { } text && text != ".")
                        data.Append(text.StartsWith('.') ? text[1..] : text).Append("\r\n");
                    var mail = new Mail(Interlocked.Increment(ref _ids), from!, [.. to], DateTimeOffset.UtcNow, data.ToString());
                    Mails.Enqueue(mail);
                    (from, to) = (null, []);
                    await writer.WriteLineAsync($"250 OK queued as {mail.Id}");
                }
                else if (verb == "DATA")
                    await writer.WriteLineAsync("503 RCPT first");
                else if (verb is "RSET" or "NOOP")
                {
                    if (verb == "RSET") (from, to) = (null, []);
                    await writer.WriteLineAsync("250 OK");
                }
                else if (verb == "QUIT")
                {
                    await writer.WriteLineAsync("221 Bye");
                    return;
                }
                else
                    await writer.WriteLineAsync("502 Command not implemented");
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException)
        {
            // The client went away or the program is stopping.
        }
    }

    /// <summary>The address in "&lt;a@b&gt; PARAM=…", or the whole argument when it has no angle brackets.</summary>
    private static string Address(string argument)
    {
        var text = argument.Trim();
        int open = text.IndexOf('<'), close = text.IndexOf('>');
        return open >= 0 && close > open ? text[(open + 1)..close] : text.Split(' ')[0];
    }
}
