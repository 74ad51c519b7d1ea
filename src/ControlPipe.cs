/*
 * Sends JSON commands to a service over a local named pipe and parses a one-line JSON reply. Each
 * public method builds a dictionary holding a command name and its arguments, and passes it to
 * SendRequestAsync. SendRequestAsync holds a one-slot semaphore, so each client instance runs one
 * exchange at a time. Every exchange opens a fresh pipe connection, writes one line, reads one
 * line and then disposes the connection. Saved schemes and rules first pass through builders that
 * reduce site-linked rules to identifiers and flags. The remaining classes are the JSON shapes of
 * replies and payloads, with explicit property names.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalvirio.UI;

internal sealed class ControlPipeClient
{
    /// <summary>
    /// Both names come from AppVersion; whichever one a caller passes to the constructor is the
    /// pipe that every request connects to.
    /// </summary>
    public const string DefaultPipeName = AppVersion.ControlPipeShortName;
    public const string FullPipeName = AppVersion.ControlPipeName;

    private readonly string pipeName;
    /// <summary>
    /// A count of one lets only one request per instance be in flight; requests do not share a
    /// stream, because each one connects anew.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);

    public ControlPipeClient(string pipeName)
    {
        this.pipeName = pipeName;
        AppLogger.Write($"control pipe client pipe=\"{pipeName}\"");
    }

    /// <summary>
    /// Sends a command with no arguments; the same command text also serves as the label for
    /// logging.
    /// </summary>
    public async Task<ControlResponse> SendAsync(string command, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = command
        }, command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The dictionary is serialized with default options and no naming policy, so keys such as
    /// tunnelBlockIPv6 reach the service spelled exactly as written here.
    /// </summary>
    public async Task<ControlResponse> SendTunnelBlockIPv6Async(bool enabled, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "SetTunnelBlockIPv6",
            ["tunnelBlockIPv6"] = enabled
        }, "SetTunnelBlockIPv6", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> SetRefreshDomainIPsOnRuleChangeAsync(bool enabled, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "SetRefreshDomainIPsOnRuleChange",
            ["refreshDomainIPsOnRuleChange"] = enabled
        }, "SetRefreshDomainIPsOnRuleChange", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> SetPreserveBlockingRulesOnExitAsync(bool enabled, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "SetPreserveBlockingRulesOnExit",
            ["preserveBlockingRulesOnExit"] = enabled
        }, "SetPreserveBlockingRulesOnExit", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> GetServersAsync(CancellationToken cancellationToken)
    {
        return await SendAsync("GetServers", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> GetLicenseAsync(CancellationToken cancellationToken)
    {
        return await SendAsync("GetLicense", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> SubmitLogsAsync(CancellationToken cancellationToken)
    {
        return await SendAsync("SubmitLogs", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The key goes out in the request line; the log lines written for a request record only the
    /// command name, state and error.
    /// </summary>
    public async Task<ControlResponse> SetLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "SetLicenseKey",
            ["licenseKey"] = licenseKey
        }, "SetLicenseKey", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> GetProtectedTargetsAsync(CancellationToken cancellationToken)
    {
        return await SendAsync("GetProtectedTargets", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> GetRoutingSchemesAsync(CancellationToken cancellationToken)
    {
        return await SendAsync("GetRoutingSchemes", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> RefreshApplicationRulesAsync(CancellationToken cancellationToken)
    {
        return await SendAsync("RefreshApplicationRules", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The scheme is copied before sending, so site-linked rules can be reduced without changing
    /// the caller's object.
    /// </summary>
    public async Task<ControlResponse> SaveRoutingSchemeAsync(RoutingSchemeInfo scheme, CancellationToken cancellationToken)
    {
        RoutingSchemeInfo requestScheme = BuildRoutingSchemeRequest(scheme);

        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "SaveRoutingScheme",
            ["routingScheme"] = requestScheme
        }, "SaveRoutingScheme", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Exposes the private builder so self-test code can inspect the payload without a pipe.
    /// </summary>
    internal static RoutingSchemeInfo BuildRoutingSchemeRequestForSelfTest(RoutingSchemeInfo scheme)
    {
        return BuildRoutingSchemeRequest(scheme);
    }

    private static RoutingSchemeInfo BuildRoutingSchemeRequest(RoutingSchemeInfo scheme)
    {
        return BuildClientRoutingSchemeRequest(scheme);
    }

    /// <summary>
    /// Copies every scheme field into new lists. Rules with no site id stay the same objects as in
    /// the caller's scheme; site-linked rules become new reduced copies.
    /// </summary>
    private static RoutingSchemeInfo BuildClientRoutingSchemeRequest(RoutingSchemeInfo scheme)
    {
        return new RoutingSchemeInfo
        {
            Id = scheme.Id,
            Name = scheme.Name,
            Active = scheme.Active,
            System = scheme.System,
            LockedName = scheme.LockedName,
            ReadOnly = scheme.ReadOnly,
            ManagedApplicationRules = scheme.ManagedApplicationRules,
            CreatedAt = scheme.CreatedAt,
            UpdatedAt = scheme.UpdatedAt,
            RuleActionOrder = scheme.RuleActionOrder.ToList(),
            Rules = scheme.Rules.Select(BuildClientRoutingRuleRequest).ToList()
        };
    }

    /// <summary>
    /// A SiteRuleId of zero or below returns the rule object unchanged. A positive id sends only
    /// Id, SiteRuleId, AlwaysEnabled, Enabled and per-value identifiers and flags. Name, Programs,
    /// Protocols, Ports and Action therefore fall back to their initializers; for example, a rule
    /// with SiteRuleId 7 and Action "direct" goes out with Action "tunnel".
    /// </summary>
    private static ExclusionRuleInfo BuildClientRoutingRuleRequest(ExclusionRuleInfo rule)
    {
        if (rule.SiteRuleId <= 0)
        {
            return rule;
        }

        return new ExclusionRuleInfo
        {
            Id = rule.Id,
            SiteRuleId = rule.SiteRuleId,
            AlwaysEnabled = rule.AlwaysEnabled,
            Enabled = rule.Enabled,
            Domains = rule.Domains.Select(BuildClientManagedValueRequest).ToList(),
            IPs = rule.IPs.Select(BuildClientManagedValueRequest).ToList()
        };
    }

    /// <summary>
    /// Only Identifier and Enabled are copied, so Value stays empty; WhenWritingDefault leaves out
    /// only null, so it still goes out as "value":"".
    /// </summary>
    private static RuleValueInfo BuildClientManagedValueRequest(RuleValueInfo value)
    {
        return new RuleValueInfo
        {
            Identifier = value.Identifier,
            Enabled = value.Enabled
        };
    }

    public async Task<ControlResponse> ActivateRoutingSchemeAsync(string id, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "ActivateRoutingScheme",
            ["routingSchemeID"] = id
        }, "ActivateRoutingScheme", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> RenameRoutingSchemeAsync(string id, string name, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "RenameRoutingScheme",
            ["routingSchemeID"] = id,
            ["routingSchemeName"] = name
        }, "RenameRoutingScheme", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> DeleteRoutingSchemeAsync(string id, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "DeleteRoutingScheme",
            ["routingSchemeID"] = id
        }, "DeleteRoutingScheme", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same request as GetProtectedTargetsAsync; the two names share the GetProtectedTargets
    /// command.
    /// </summary>
    public async Task<ControlResponse> GetExclusionRulesAsync(CancellationToken cancellationToken)
    {
        return await GetProtectedTargetsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each rule is reduced the same way as rules inside a saved scheme before the whole list is
    /// sent under the rules key.
    /// </summary>
    public async Task<ControlResponse> SetProtectedTargetsAsync(IReadOnlyList<ExclusionRuleInfo> rules, CancellationToken cancellationToken)
    {
        var requestRules = rules
            .Select(BuildClientRoutingRuleRequest)
            .ToList();

        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "SetProtectedTargets",
            ["rules"] = requestRules
        }, "SetProtectedTargets", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Delegates, so both the wire command and the log label are SetProtectedTargets.
    /// </summary>
    public async Task<ControlResponse> SetExclusionRulesAsync(IReadOnlyList<ExclusionRuleInfo> rules, CancellationToken cancellationToken)
    {
        return await SetProtectedTargetsAsync(rules, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> SaveServerAsync(ServerInfo server, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "SaveServer",
            ["server"] = server
        }, "SaveServer", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses no live server change and no password.
    /// </summary>
    public async Task<ControlResponse> SelectServerAsync(int serverId, CancellationToken cancellationToken)
    {
        return await SelectServerAsync(serverId, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Logged at start and finish; those log lines hold the command name and result fields, not the
    /// password.
    /// </summary>
    public async Task<ControlResponse> OpenTunnelWithPasswordAsync(string password, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "OpenTunnel",
            ["password"] = password
        }, "OpenTunnel", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> SelectServerAsync(int serverId, bool allowLiveChange, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(BuildSelectServerRequest(serverId, allowLiveChange, string.Empty), "SelectServer", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> SelectServerWithPasswordAsync(int serverId, bool allowLiveChange, string password, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(BuildSelectServerRequest(serverId, allowLiveChange, password), "SelectServer", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Internal so the payload can be built and checked without a pipe. A null or empty password
    /// leaves the password key out entirely. For example, (5, true, "") gives only command,
    /// serverID 5 and allowLiveServerChange true.
    /// </summary>
    internal static Dictionary<string, object?> BuildSelectServerRequest(int serverId, bool allowLiveChange, string password)
    {
        var request = new Dictionary<string, object?>
        {
            ["command"] = "SelectServer",
            ["serverID"] = serverId,
            ["allowLiveServerChange"] = allowLiveChange
        };
        if (!string.IsNullOrEmpty(password))
        {
            request["password"] = password;
        }

        return request;
    }

    public async Task<ControlResponse> DeleteServerAsync(int serverId, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "DeleteServer",
            ["serverID"] = serverId
        }, "DeleteServer", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> PrepareServerAsync(int serverId, string password, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "PrepareServer",
            ["serverID"] = serverId,
            ["password"] = password
        }, "PrepareServer", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both this and PrepareServerAsync send PrepareServer; the only difference is that this one
    /// has no password key.
    /// </summary>
    public async Task<ControlResponse> PrepareServerByKeyAsync(int serverId, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "PrepareServer",
            ["serverID"] = serverId
        }, "PrepareServer", cancellationToken).ConfigureAwait(false);
    }

    public async Task<ControlResponse> RegenerateServerKeysAsync(int serverId, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(new Dictionary<string, object?>
        {
            ["command"] = "RegenerateServerKeys",
            ["serverID"] = serverId
        }, "RegenerateServerKeys", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// If cancellation ends the wait, the semaphore was never taken, which is why the wait sits
    /// before the try and Release is skipped.
    /// </summary>
    private async Task<ControlResponse> SendRequestAsync(Dictionary<string, object?> requestValues, string command, CancellationToken cancellationToken)
    {
        await sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await SendRequestUnlockedAsync(requestValues, command, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            sendLock.Release();
        }
    }

    public Task RecordTimingInBackgroundAsync(string acronym, TimeSpan duration, string errorText)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Must run only while sendLock is held. It connects, writes one JSON line, reads one reply
    /// line, and disposes the reader, writer and pipe in reverse order of creation.
    /// </summary>
    private async Task<ControlResponse> SendRequestUnlockedAsync(Dictionary<string, object?> requestValues, string command, CancellationToken cancellationToken)
    {
        bool shouldLog = ShouldLogCommand(command);
        if (shouldLog)
        {
            AppLogger.Write($"control command start command=\"{command}\" pipe=\"{pipeName}\"");
        }

        // "." is the local machine. Asynchronous options let the awaits below use overlapped I/O
        // instead of blocking a thread.
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits up to 1500 ms for the server end; if nothing accepts in that time, a
        // TimeoutException propagates to the caller.
        await pipe.ConnectAsync(1500, cancellationToken).ConfigureAwait(false);
        // leaveOpen stops the writer and reader from closing the pipe, which its own using owns.
        // AutoFlush pushes the request out as soon as it is written, before the reply is awaited.
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
        // Values are object-typed, so nested objects such as RoutingSchemeInfo are serialized by
        // runtime type, and their JsonPropertyName attributes apply.
        string request = JsonSerializer.Serialize(requestValues);
        await writer.WriteLineAsync(request.AsMemory(), cancellationToken).ConfigureAwait(false);
        // Only the first line is read. A closed pipe (null) and a blank line both lead to the
        // empty-response error below.
        string? line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(line))
        {
            throw new InvalidOperationException("Служба вернула пустой ответ.");
        }

        // A literal null reply is rejected. Fields missing from the reply keep the initializers in
        // ControlResponse.
        var response = JsonSerializer.Deserialize<ControlResponse>(line) ?? throw new InvalidOperationException("Служба вернула неверный JSON.");
        // A command outside the logged set gets no finish line unless it fails or returns error
        // text.
        if (shouldLog || !response.Success || !string.IsNullOrWhiteSpace(response.Error))
        {
            AppLogger.Write($"control command finish command=\"{command}\" success={response.Success} state=\"{response.State}\" error=\"{TrimForLog(response.Error)}\"");
        }

        return response;
    }

    /// <summary>
    /// Lists the commands whose start and finish are always logged; any other command is logged
    /// only when it fails or returns error text.
    /// </summary>
    private static bool ShouldLogCommand(string command)
    {
        return command is
            "OpenTunnel" or "CloseTunnel" or "PrepareExit" or "SelectServer" or
            "SetTunnelBlockIPv6" or "SetRefreshDomainIPsOnRuleChange" or "SetPreserveBlockingRulesOnExit" or "SetProtectedTargets" or
            "RenameRoutingScheme" or "DeleteRoutingScheme" or "SetExclusionRules" or "SaveRoutingScheme" or
            "ActivateRoutingScheme" or "RefreshApplicationRules";
    }

    /// <summary>
    /// Flattens line endings, trims, and caps at 180 characters; for example, a 300-character error
    /// is logged as its first 180.
    /// </summary>
    private static string TrimForLog(string text)
    {
        string clean = text.ReplaceLineEndings(" ").Trim();
        return clean.Length > 180 ? clean[..180] : clean;
    }
}

/// <summary>
/// Shape of every reply. Fields a reply leaves out keep their initializers, so Code reads as
/// ControlResponseCodes.Unknown and Operation as "none".
/// </summary>
internal sealed class ControlResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("code")]
    public string Code { get; init; } = ControlResponseCodes.Unknown;

    [JsonPropertyName("state")]
    public string State { get; init; } = string.Empty;

    [JsonPropertyName("operation")]
    public string Operation { get; init; } = "none";

    [JsonPropertyName("error")]
    public string Error { get; init; } = string.Empty;

    [JsonPropertyName("closeReason")]
    public string CloseReason { get; init; } = string.Empty;

    [JsonPropertyName("unresolvedRuleDomains")]
    public List<string> UnresolvedRuleDomains { get; init; } = [];

    /// <summary>
    /// An absent value reads as true, unlike the other flags here, which default to false.
    /// </summary>
    [JsonPropertyName("preserveBlockingRulesOnExit")]
    public bool PreserveBlockingRulesOnExit { get; init; } = true;

    [JsonPropertyName("data")]
    public Dictionary<string, string>? Data { get; init; }

    [JsonPropertyName("rows")]
    public List<ControlTableRow>? Rows { get; init; }

    [JsonPropertyName("routingSchemes")]
    public List<RoutingSchemeInfo>? RoutingSchemes { get; init; }

    [JsonPropertyName("refreshDomainIPsOnRuleChange")]
    public bool RefreshDomainIPsOnRuleChange { get; init; }
}

/// <summary>
/// Used both for schemes in replies and, after copying, as the SaveRoutingScheme payload.
/// </summary>
internal sealed class RoutingSchemeInfo
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("system")]
    public bool System { get; init; }

    [JsonPropertyName("lockedName")]
    public bool LockedName { get; init; }

    [JsonPropertyName("readOnly")]
    public bool ReadOnly { get; init; }

    [JsonPropertyName("managedApplicationRules")]
    public bool ManagedApplicationRules { get; init; }

    [JsonPropertyName("createdAt")]
    public string CreatedAt { get; init; } = string.Empty;

    [JsonPropertyName("updatedAt")]
    public string UpdatedAt { get; init; } = string.Empty;

    [JsonPropertyName("ruleActionOrder")]
    public List<string> RuleActionOrder { get; init; } = [];

    [JsonPropertyName("rules")]
    public List<ExclusionRuleInfo> Rules { get; init; } = [];
}

internal sealed class ControlTableRow
{
    [JsonPropertyName("values")]
    public List<string> Values { get; init; } = [];
}

/// <summary>
/// Sent whole by SaveServerAsync. When a reply omits them, port and user read as 22 and "root".
/// </summary>
internal sealed class ServerInfo
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("acronym")]
    public string Acronym { get; init; } = string.Empty;

    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; } = 22;

    [JsonPropertyName("user")]
    public string User { get; init; } = "root";

    [JsonPropertyName("prepared")]
    public bool Prepared { get; init; }
}

internal sealed class ExclusionRuleInfo
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    /// <summary>
    /// The request builders test only whether this is above zero to decide between passing a rule
    /// through and reducing it.
    /// </summary>
    [JsonPropertyName("siteRuleID")]
    public long SiteRuleId { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("alwaysEnabled")]
    public bool AlwaysEnabled { get; init; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    [JsonPropertyName("programs")]
    public List<string> Programs { get; init; } = [];

    [JsonPropertyName("domains")]
    public List<RuleValueInfo> Domains { get; init; } = [];

    [JsonPropertyName("ips")]
    public List<RuleValueInfo> IPs { get; init; } = [];

    [JsonPropertyName("protocols")]
    public List<string> Protocols { get; init; } = [];

    [JsonPropertyName("ports")]
    public List<int> Ports { get; init; } = [];

    [JsonPropertyName("action")]
    public string Action { get; init; } = "tunnel";
}

internal sealed class RuleValueInfo
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    /// <summary>
    /// Left out of the JSON only when null; an empty identifier still goes out as
    /// "identifier":"".
    /// </summary>
    [JsonPropertyName("identifier")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Identifier { get; init; } = string.Empty;

    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Value { get; init; } = string.Empty;
}
