using TelsaRel.App.Models;

namespace TelsaRel.App.Services;

public interface INotificationProvider
{
    string Channel { get; }

    bool IsEnabled(AppConfig config);

    Task<NotificationProviderResult> SendAsync(NotificationMessage message, AppConfig config, CancellationToken cancellationToken = default);
}
