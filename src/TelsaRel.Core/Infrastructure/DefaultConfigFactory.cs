/*
 * Builds the default application configuration: global monitoring and UI settings, the built-in
 * device templates and three sample devices, each with its own checks and a runbook of operator
 * instructions. Create calls CreateDeviceTemplates to fill the template list, so the templates
 * inside a default config and those returned by a direct call come from the same code. Every call
 * builds its whole object graph with new, so each call returns separate instances. Nothing is
 * cached and there is no shared state, so the two methods can be called in any order and any
 * number of times.
 */
using TelsaRel.App.Models;

namespace TelsaRel.App.Infrastructure;

/// <summary>
/// Static and stateless: it only holds the two factory methods, and no field or other state is kept
/// between calls.
/// </summary>
public static class DefaultConfigFactory
{
    /// <summary>
    /// Returns a complete AppConfig built in one object initializer. The app-level WarningAfter 2,
    /// CriticalAfter 4 and RecoveryAfter 2 sit beside per-check WarningAfter, FailThreshold and
    /// RecoveryThreshold values that every sample check sets explicitly. At 10 seconds between
    /// runs, a check with FailThreshold 4 covers about 40 seconds of checking before that threshold
    /// count is reached.
    /// </summary>
    public static AppConfig Create()
    {
        // RepeatAlertMinutes holds three values in rising order, 5, 15 and 30. MaxParallelChecks
        // is 24. The three sample devices together define six checks. In every sample check
        // TimeoutMs is well below IntervalSec: 1500 ms against 10 s for the pings, and 2000 ms
        // against 30 s for the TCP checks. So a check that times out ends long before its next run
        // is due. TCP checks set IsCritical = false, while ping checks leave it at its default.
        var config = new AppConfig
        {
            App = new AppSettings
            {
                ClubName = "RENVETRA",
                CheckIntervalDefaultSec = 10,
                LogRetentionDays = 180,
                MaxParallelChecks = 24,
                WarningAfter = 2,
                CriticalAfter = 4,
                RecoveryAfter = 2,
                RepeatAlertMinutes = [5, 15, 30],
                TechnicalPassword = "admin",
                UiTheme = "Light",
                UiDensity = "Comfortable",
                UiFontSize = 13
            },
            Notifications = new NotificationSettings { SoundEnabled = true },
            DeviceTemplates = CreateDeviceTemplates(),
            Devices =
            [
                new DeviceConfig
                {
                    // This Id is referenced by the DependsOn lists of the server and internet
                    // devices below. Renaming it without updating those lists would break that
                    // link. Each check Id is this device Id plus a suffix, for example
                    // "router-main-ping".
                    Id = "router-main",
                    Name = "Основной роутер",
                    Group = "Сеть",
                    Type = "Роутер",
                    Host = "192.168.1.1",
                    Location = "Серверная",
                    Criticality = Criticality.Critical,
                    Description = "Основной шлюз клуба. При его отказе зависимые устройства могут быть недоступны.",
                    Checks =
                    [
                        new CheckConfig { Id = "router-main-ping", Type = CheckType.Ping, Name = "Ping роутера", IntervalSec = 10, TimeoutMs = 1500, WarningAfter = 2, FailThreshold = 4, RecoveryThreshold = 2, WarningLatencyMs = 200 },
                        new CheckConfig { Id = "router-main-web", Type = CheckType.Tcp, Name = "Веб-интерфейс", Port = 80, IntervalSec = 30, TimeoutMs = 2000, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2, IsCritical = false }
                    ],
                    Runbook = new RunbookConfig
                    {
                        Title = "Основной роутер не отвечает",
                        Summary = "Могут не работать интернет, касса, камеры и игровые места. Сначала проверьте питание и кабели.",
                        PossibleCauses = ["Нет питания у роутера или UPS.", "Отключен кабель провайдера или аплинк в свитч.", "Роутер завис или перегружен."],
                        Steps = ["Проверить, горит ли питание роутера.", "Проверить кабель провайдера и аплинк в свитч.", "Проверить, доступен ли роутер с админского ПК.", "Если роутер не включается или не отвечает дольше 5 минут, сообщить ответственному."],
                        DoNot = ["Не сбрасывать роутер к заводским настройкам.", "Не менять WAN-настройки без разрешения."],
                        Contacts = ["Ответственный: указать телефон"]
                    }
                },
                new DeviceConfig
                {
                    Id = "gizmo-server",
                    Name = "Сервер клуба",
                    Group = "Серверы",
                    Type = "Сервер",
                    Host = "192.168.1.10",
                    Location = "Серверная",
                    Criticality = Criticality.Critical,
                    DependsOn = ["router-main"],
                    Description = "Сервер авторизации, кассы или внутренних сервисов.",
                    Checks =
                    [
                        new CheckConfig { Id = "gizmo-server-ping", Type = CheckType.Ping, Name = "Ping сервера", IntervalSec = 10, TimeoutMs = 1500, WarningAfter = 2, FailThreshold = 4, RecoveryThreshold = 2, WarningLatencyMs = 250 },
                        new CheckConfig { Id = "gizmo-server-rdp", Type = CheckType.Tcp, Name = "RDP 3389", Port = 3389, IntervalSec = 30, TimeoutMs = 2000, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2, IsCritical = false }
                    ],
                    Runbook = new RunbookConfig
                    {
                        Title = "Сервер клуба не отвечает",
                        Summary = "Могут не работать авторизация, касса или клиентские места.",
                        PossibleCauses = ["Нет питания у сервера.", "Отключен сетевой кабель.", "Windows завис или недоступен RDP.", "Проблема со свитчом или роутером."],
                        Steps = ["Проверить, горит ли сервер физически.", "Проверить UPS/удлинитель.", "Проверить сетевой кабель в сервере и свитче.", "Проверить, доступен ли основной роутер.", "Попробовать подключиться по RDP.", "Если RDP не работает, позвонить ответственному."],
                        DoNot = ["Не перезагружать сервер без разрешения, если есть активные клиенты или кассовые операции."],
                        Contacts = ["Ответственный: указать телефон"]
                    }
                },
                new DeviceConfig
                {
                    Id = "internet-public",
                    Name = "Внешний интернет",
                    Group = "Интернет",
                    Type = "Интернет",
                    Host = "1.1.1.1",
                    Location = "Провайдер",
                    Criticality = Criticality.High,
                    DependsOn = ["router-main"],
                    Checks =
                    [
                        new CheckConfig { Id = "internet-cf-ping", Type = CheckType.Ping, Name = "Cloudflare DNS", Target = "1.1.1.1", IntervalSec = 15, TimeoutMs = 1500, WarningAfter = 2, FailThreshold = 4, RecoveryThreshold = 2, WarningLatencyMs = 300 },
                        new CheckConfig { Id = "internet-google-ping", Type = CheckType.Ping, Name = "Google DNS", Target = "8.8.8.8", IntervalSec = 15, TimeoutMs = 1500, WarningAfter = 2, FailThreshold = 4, RecoveryThreshold = 2, WarningLatencyMs = 300 }
                    ],
                    Runbook = new RunbookConfig
                    {
                        Title = "Проблема с интернетом",
                        Summary = "Внешние адреса не отвечают. Если роутер тоже недоступен, сначала проверьте роутер.",
                        Steps = ["Проверить статус основного роутера.", "Проверить кабель провайдера.", "Проверить баланс или личный кабинет провайдера.", "Если роутер доступен, но внешние адреса не отвечают, позвонить провайдеру."],
                        DoNot = ["Не менять настройки WAN без разрешения."],
                        Contacts = ["Провайдер: указать телефон", "Ответственный: указать телефон"]
                    }
                }
            ]
        };

        // The config is returned as a fresh, mutable object. A caller that edits or saves it does
        // not affect the result of later calls.
        return config;
    }

    /// <summary>
    /// Returns the built-in templates as a new List on every call. Template devices and their
    /// checks set no Id. Every template except the internet one leaves Host as an empty string.
    /// Those values are left for whoever creates a real device from a template. Each template's
    /// Device holds suggested checks and a runbook that follow the same layout as the sample
    /// devices in Create.
    /// </summary>
    public static List<DeviceTemplate> CreateDeviceTemplates()
    {
        // Six templates are listed, all with IsBuiltIn = true: router, switch, Windows server,
        // web/API service, internet/DNS and camera/NVR. Beyond plain Ping and Tcp checks, some
        // templates use other check types. The switch's Snmp check puts an OID in Target and the
        // value "public" in Url, which its description calls the community, and uses port 161. The
        // server's WindowsService check names a service in Target and expects the text "RUNNING".
        // The web template's Http check sets Url with ExpectedStatusCode 200. The internet
        // template adds a Dns check that resolves a host name. The internet template is the only
        // one with a Host set, and the web and camera templates set no Location.
        return
        [
            new DeviceTemplate
            {
                // Template Ids start with "tpl-", which keeps them apart from device Ids such as
                // "router-main" used in Create.
                Id = "tpl-router",
                Name = "Роутер / шлюз",
                Category = "Сеть",
                Description = "Основной шлюз клуба: ping и веб-порт, критичная зависимость для остальных устройств.",
                IsBuiltIn = true,
                Device = new DeviceConfig
                {
                    Name = "Новый роутер",
                    Group = "Сеть",
                    Type = "Роутер",
                    Host = "",
                    Location = "Серверная",
                    Criticality = Criticality.Critical,
                    Description = "Основной шлюз или маршрутизатор клуба.",
                    Checks =
                    [
                        new CheckConfig { Type = CheckType.Ping, Name = "Ping роутера", IntervalSec = 10, TimeoutMs = 1500, WarningAfter = 2, FailThreshold = 4, RecoveryThreshold = 2, WarningLatencyMs = 200 },
                        new CheckConfig { Type = CheckType.Tcp, Name = "Веб-интерфейс", Port = 80, IntervalSec = 30, TimeoutMs = 2000, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2 }
                    ],
                    Runbook = new RunbookConfig
                    {
                        Title = "Роутер не отвечает",
                        Summary = "Может пропасть интернет, касса, камеры и игровые места. Сначала проверить питание и кабели.",
                        Steps = ["Проверить питание роутера и UPS.", "Проверить кабель провайдера и uplink в свитч.", "Проверить доступ к web-интерфейсу роутера.", "Если роутер не отвечает дольше 5 минут, сообщить ответственному."],
                        DoNot = ["Не сбрасывать роутер к заводским настройкам.", "Не менять WAN-настройки без разрешения."],
                        Contacts = ["Ответственный: указать телефон"]
                    }
                }
            },
            new DeviceTemplate
            {
                Id = "tpl-switch",
                Name = "Свитч / коммутатор",
                Category = "Сеть",
                Description = "Коммутатор доступа: ping и SNMP uptime через public/community.",
                IsBuiltIn = true,
                Device = new DeviceConfig
                {
                    Name = "Новый свитч",
                    Group = "Сеть",
                    Type = "Свитч",
                    Host = "",
                    Location = "Серверная",
                    Criticality = Criticality.High,
                    Description = "Коммутатор рабочих мест или серверной.",
                    Checks =
                    [
                        new CheckConfig { Type = CheckType.Ping, Name = "Ping свитча", IntervalSec = 10, TimeoutMs = 1500, WarningAfter = 2, FailThreshold = 4, RecoveryThreshold = 2, WarningLatencyMs = 250 },
                        new CheckConfig { Type = CheckType.Snmp, Name = "SNMP uptime", Target = "1.3.6.1.2.1.1.3.0", Url = "public", Port = 161, IntervalSec = 30, TimeoutMs = 2500, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2, WarningLatencyMs = 1000 }
                    ],
                    Runbook = new RunbookConfig
                    {
                        Title = "Свитч не отвечает",
                        Summary = "Часть клуба может потерять сеть. Проверить питание, uplink и зависимый роутер.",
                        Steps = ["Проверить питание свитча.", "Проверить uplink в роутер или вышестоящий свитч.", "Проверить, горят ли порты рабочих мест.", "Если свитч не отвечает, сообщить ответственному."],
                        DoNot = ["Не менять VLAN/портовые настройки без разрешения."],
                        Contacts = ["Ответственный: указать телефон"]
                    }
                }
            },
            new DeviceTemplate
            {
                Id = "tpl-windows-server",
                Name = "Windows-сервер",
                Category = "Серверы",
                Description = "Сервер клуба: ping, RDP и проверка Windows Service.",
                IsBuiltIn = true,
                Device = new DeviceConfig
                {
                    Name = "Новый сервер",
                    Group = "Серверы",
                    Type = "Сервер",
                    Host = "",
                    Location = "Серверная",
                    Criticality = Criticality.Critical,
                    Description = "Windows-сервер с клубными сервисами.",
                    Checks =
                    [
                        new CheckConfig { Type = CheckType.Ping, Name = "Ping сервера", IntervalSec = 10, TimeoutMs = 1500, WarningAfter = 2, FailThreshold = 4, RecoveryThreshold = 2, WarningLatencyMs = 250 },
                        new CheckConfig { Type = CheckType.Tcp, Name = "RDP 3389", Port = 3389, IntervalSec = 30, TimeoutMs = 2000, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2 },
                        new CheckConfig { Type = CheckType.WindowsService, Name = "Windows Service", Target = "Spooler", ExpectedText = "RUNNING", IntervalSec = 30, TimeoutMs = 4000, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2 }
                    ],
                    Runbook = new RunbookConfig
                    {
                        Title = "Windows-сервер недоступен",
                        Summary = "Могут не работать авторизация, касса или клиентские места.",
                        Steps = ["Проверить питание сервера.", "Проверить сетевой кабель и порт свитча.", "Проверить доступность RDP.", "Если RDP недоступен, позвонить ответственному."],
                        DoNot = ["Не перезагружать сервер без разрешения, если есть активные клиенты."],
                        Contacts = ["Ответственный: указать телефон"]
                    }
                }
            },
            new DeviceTemplate
            {
                Id = "tpl-web-service",
                Name = "Web/API сервис",
                Category = "Сервисы",
                Description = "HTTP/HTTPS сервис с проверкой кода ответа и текста на странице.",
                IsBuiltIn = true,
                Device = new DeviceConfig
                {
                    Name = "Новый web-сервис",
                    Group = "Сервисы",
                    Type = "HTTP",
                    Host = "",
                    Criticality = Criticality.High,
                    Description = "Внутренний или внешний web/API сервис.",
                    Checks =
                    [
                        new CheckConfig { Type = CheckType.Http, Name = "HTTP 200", Url = "https://example.com/", IntervalSec = 30, TimeoutMs = 3000, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2, WarningLatencyMs = 800, ExpectedStatusCode = 200 }
                    ],
                    Runbook = new RunbookConfig
                    {
                        Title = "Web/API сервис не отвечает",
                        Summary = "Если сервер доступен, но web не работает, проверить службу или контейнер.",
                        Steps = ["Проверить URL и ожидаемый HTTP-код.", "Проверить доступность сервера, на котором работает сервис.", "Проверить службу, IIS/nginx или docker-контейнер.", "Если сервис не поднимается, сообщить ответственному."],
                        DoNot = ["Не удалять контейнеры и конфиги без резервной копии."],
                        Contacts = ["Ответственный: указать телефон"]
                    }
                }
            },
            new DeviceTemplate
            {
                Id = "tpl-internet",
                Name = "Внешний интернет / DNS",
                Category = "Интернет",
                Description = "Проверяет несколько внешних целей, чтобы не считать аварией один недоступный адрес.",
                IsBuiltIn = true,
                Device = new DeviceConfig
                {
                    Name = "Внешний интернет",
                    Group = "Интернет",
                    Type = "Интернет",
                    Host = "1.1.1.1",
                    Criticality = Criticality.High,
                    Checks =
                    [
                        new CheckConfig { Type = CheckType.Ping, Name = "Cloudflare DNS", Target = "1.1.1.1", IntervalSec = 15, TimeoutMs = 1500, WarningAfter = 2, FailThreshold = 4, RecoveryThreshold = 2, WarningLatencyMs = 300 },
                        new CheckConfig { Type = CheckType.Ping, Name = "Google DNS", Target = "8.8.8.8", IntervalSec = 15, TimeoutMs = 1500, WarningAfter = 2, FailThreshold = 4, RecoveryThreshold = 2, WarningLatencyMs = 300 },
                        new CheckConfig { Type = CheckType.Dns, Name = "DNS resolve", Target = "cloudflare.com", IntervalSec = 30, TimeoutMs = 2000, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2 }
                    ],
                    Runbook = new RunbookConfig
                    {
                        Title = "Проблема с интернетом",
                        Summary = "Если роутер доступен, но внешние адреса и DNS не отвечают, вероятна проблема провайдера.",
                        Steps = ["Проверить статус основного роутера.", "Проверить кабель провайдера.", "Проверить баланс или личный кабинет провайдера.", "Позвонить провайдеру, если локальная сеть работает."],
                        DoNot = ["Не менять WAN-настройки без разрешения."],
                        Contacts = ["Провайдер: указать телефон", "Ответственный: указать телефон"]
                    }
                }
            },
            new DeviceTemplate
            {
                Id = "tpl-camera-nvr",
                Name = "Камера / регистратор",
                Category = "Видеонаблюдение",
                Description = "IP-камера или NVR: ping, web-интерфейс и RTSP порт.",
                IsBuiltIn = true,
                Device = new DeviceConfig
                {
                    Name = "Новая камера",
                    Group = "Камеры",
                    Type = "Камера",
                    Host = "",
                    Criticality = Criticality.Normal,
                    Description = "IP-камера, регистратор или видеосервер.",
                    Checks =
                    [
                        new CheckConfig { Type = CheckType.Ping, Name = "Ping камеры", IntervalSec = 30, TimeoutMs = 1500, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2, WarningLatencyMs = 300 },
                        new CheckConfig { Type = CheckType.Tcp, Name = "Web 80", Port = 80, IntervalSec = 60, TimeoutMs = 2500, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2 },
                        new CheckConfig { Type = CheckType.Tcp, Name = "RTSP 554", Port = 554, IntervalSec = 60, TimeoutMs = 2500, WarningAfter = 2, FailThreshold = 3, RecoveryThreshold = 2 }
                    ],
                    Runbook = new RunbookConfig
                    {
                        Title = "Камера или регистратор недоступны",
                        Summary = "Если камеры работают, но регистратор недоступен, зафиксировать и сообщить ответственному.",
                        Steps = ["Проверить питание камеры/регистратора.", "Проверить PoE-порт или блок питания.", "Проверить кабель и порт свитча.", "Проверить доступ к web-интерфейсу."],
                        DoNot = ["Не сбрасывать пароль и настройки камеры без разрешения."],
                        Contacts = ["Ответственный: указать телефон"]
                    }
                }
            }
        ];
    }
}
