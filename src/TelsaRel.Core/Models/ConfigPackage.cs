namespace TelsaRel.App.Models;

public sealed class ConfigPackage
{
    public int FormatVersion { get; set; } = 4;
    public string ConfigId { get; set; } = "";
    public int RevisionNumber { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public string CreatedBy { get; set; } = "";
    public string SourceInstallationId { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Comment { get; set; } = "";
    public bool IncludeProtectedSecrets { get; set; }
    public string Checksum { get; set; } = "";
    public ConfigPackageSummary Summary { get; set; } = new();
    public AppConfig Config { get; set; } = new();
}

public sealed class ConfigPackageSummary
{
    public int DeviceCount { get; set; }
    public int CheckCount { get; set; }
    public int DependencyCount { get; set; }
    public int RunbookCount { get; set; }
    public int DeviceTemplateCount { get; set; }
    public int NotificationRuleCount { get; set; }
    public bool SecretsIncluded { get; set; }
}

public sealed class ConfigDiffResult
{
    public List<string> Added { get; } = [];
    public List<string> Removed { get; } = [];
    public List<string> Changed { get; } = [];

    public string ToDisplayText() =>
        Added.Count + Removed.Count + Changed.Count == 0
            ? "Изменений нет."
            : string.Join(Environment.NewLine,
                Added.Select(item => "+ " + item).Concat(Removed.Select(item => "- " + item)).Concat(Changed.Select(item => "* " + item)));
}
