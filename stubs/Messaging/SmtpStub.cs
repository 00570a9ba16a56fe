// Stand-in for an SMTP server, part of MessagingStub: the SmtpServer package speaks SMTP on 127.0.0.1 and MimeKit reads
// each message; the stand-in records sender, recipients, subject and text and accepts every message.
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using MimeKit;
using SmtpServer;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace TelsaRel.Stubs.Messaging;

/// <summary>
/// Each message is recorded with only its envelope addresses, its subject and its trimmed
/// plain-text body, so a message with no plain-text part, such as HTML-only mail, is recorded with
/// an empty Body.
/// </summary>
public sealed record ReceivedMail(DateTimeOffset ReceivedUtc, string From, IReadOnlyList<string> To, string Subject, string Body);

public sealed class SmtpStub : IAsyncDisposable
{
    private readonly ConcurrentQueue<ReceivedMail> _received = new();
    private readonly SmtpServer.SmtpServer _server;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _run;
    private readonly TextWriter? _log;

    private SmtpStub(int port, TextWriter? log)
    {
        Port = port;
        _log = log;
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, port)))
            .Build();
        var services = new ServiceProvider();
        services.Add(new Store(this));
        _server = new SmtpServer.SmtpServer(options, services);
        _run = _server.StartAsync(_stop.Token);
    }

    public int Port { get; }
    public IReadOnlyList<ReceivedMail> Received => [.. _received];

    public static SmtpStub Start(int port, TextWriter? log = null) => new(port, log);

    private void Record(ReceivedMail mail)
    {
        _received.Enqueue(mail);
        _log?.WriteLine($"SMTP: {mail.From} -> {string.Join(", ", mail.To)}: {mail.Subject}{Environment.NewLine}{mail.Body}");
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try
        {
            await _run;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private sealed class Store(SmtpStub owner) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            using var stream = new MemoryStream(buffer.ToArray());
            var message = await MimeMessage.LoadAsync(stream, cancellationToken);
            owner.Record(new ReceivedMail(
                DateTimeOffset.UtcNow,
                $"{transaction.From.User}@{transaction.From.Host}",
                transaction.To.Select(mailbox => $"{mailbox.User}@{mailbox.Host}").ToList(),
                message.Subject ?? "",
                (message.TextBody ?? "").Trim()));
            return SmtpResponse.Ok;
        }
    }
}
