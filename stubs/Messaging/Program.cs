// Stand-ins for the messaging services of RENVETRA NetWatch (Telegram Bot API, Discord webhook, generic webhook, MAX
// API, SMTP), for machines that must not reach them. See MessagingStub for the addresses.
// Usage: dotnet run --project stubs/Messaging -- [loopback URL, default http://127.0.0.1:8790/] [SMTP port, default 2525] [--refuse=buttons|all]
using TelsaRel.Stubs;
using TelsaRel.Stubs.Messaging;

var positional = args.Where(arg => !arg.StartsWith("--", StringComparison.Ordinal)).ToArray();
var url = positional.Length > 0 ? positional[0] : "http://127.0.0.1:8790/";
var smtpPort = positional.Length > 1 && int.TryParse(positional[1], out var port) ? port : 2525;
var refuse = args.FirstOrDefault(arg => arg.StartsWith("--refuse=", StringComparison.Ordinal))?["--refuse=".Length..];
return await LoopbackHttpStub.RunAsync(url, prefix =>
{
    var stub = MessagingStub.Start(prefix, smtpPort, Console.Out);
    stub.Discord.Refuse = stub.Max.Refuse = refuse switch { "buttons" => Refusal.Buttons, "all" => Refusal.All, _ => Refusal.None };
    return stub;
}, stub => $"""
    Заглушки уведомлений запущены (Ctrl+C — остановить):
      Telegram Bot API (TelegramApiUrl): {stub.TelegramApiUrl}
      сообщение от пользователя чата:    POST {stub.Url}telegram/chat/<chatId>  (тело — текст)
      нажатие кнопки в чате:             POST {stub.Url}telegram/chat/<chatId>/button  (тело — callback data)
      Discord webhook:                   {stub.DiscordWebhookUrl}
      webhook:                           {stub.WebhookUrl}
      MAX API:                           {stub.MaxApiUrl}
      SMTP:                              127.0.0.1:{stub.Smtp.Port}
      отказ Discord и MAX:               {stub.Discord.Refuse}
    """);
