using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norlelio.Core;

// Кэш поддержки: сведения и список сообщений.
internal sealed class SupportCacheFile
{
    public SupportPayload? Info { get; set; }
    public SupportMessagePayload[]? Messages { get; set; }
}

// Запись сообщения, как вернул API.
internal sealed class SupportMessagePayload
{
    public string? Id { get; set; }
    public string? Author { get; set; }
    public string? Text { get; set; }
    /// <summary>
    /// An absent createdAt deserializes as default(DateTimeOffset) rather than failing.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public bool ReadByUser { get; set; }
    public string? Kind { get; set; }
    /// <summary>
    /// Null and an empty array both mean no attachments, so readers must handle both.
    /// </summary>
    public SupportAttachmentInfoPayload[]? Attachments { get; set; }
}

// Описание вложения (без самих байт).
internal sealed class SupportAttachmentInfoPayload
{
    public SupportAttachmentInfoPayload() { }
    public SupportAttachmentInfoPayload(string? id, string? name, string? contentType, long size)
    {
        Id = id; Name = name; ContentType = contentType; Size = size;
    }

    public string? Id { get; init; }
    public string? Name { get; init; }
    public string? ContentType { get; init; }
    public long Size { get; init; }
}

// Тело отправки сообщения в поддержку.
internal sealed class SupportPostPayload
{
    public string? Text { get; set; }
    public SupportAttachmentPayload[]? Attachments { get; set; }
}

internal sealed class SupportAttachmentPayload
{
    public SupportAttachmentPayload() { }
    /// <summary>
    /// The SetsRequiredMembers constructor lets callers skip an object initializer. The
    /// deserializer uses the parameterless one and then rejects JSON that lacks name, contentType
    /// or dataBase64.
    /// </summary>
    [SetsRequiredMembers]
    public SupportAttachmentPayload(string name, string contentType, string dataBase64)
    {
        Name = name; ContentType = contentType; DataBase64 = dataBase64;
    }

    public required string Name { get; init; } = "";
    public required string ContentType { get; init; } = "";
    public required string DataBase64 { get; init; } = "";
}

// Состояние кабинета, кэшируется на диск для показа при недоступной сети.
internal sealed class StatePayload
{
    /// <summary>
    /// Under the context's web defaults these names are written in camelCase and read
    /// case-insensitively. Renaming a property changes the API field and stops older disk caches
    /// from filling it.
    /// </summary>
    public string? Status { get; init; }
    public string? Access { get; init; }
    /// <summary>
    /// These are long so that values past int.MaxValue fit. An absent field reads as 0.
    /// </summary>
    public long TrialQuota { get; init; }
    public long TrialUsed { get; init; }
    public DateTimeOffset? TrialResetsAt { get; init; }
    public int SupportUnread { get; init; }
    public bool CanPay { get; init; }           // может ли юзер нажать «оплатить»
    public string? PlanName { get; init; }      // null/"" — триал (без тарифа)
    public string? PlanCode { get; init; }      // бэкенд-код тарифа
    public DateTimeOffset? ExpiresAt { get; init; }
    public int MaxDevices { get; init; }
    public long TrafficTotal { get; init; }     // трафик по тарифу, байт
    public string? AccessKey { get; init; }     // ключ для in-app подключения
    public NodePayload[]? Nodes { get; init; }  // активные точки входа
    public string? BypassRangesHash { get; init; }   // версия пакета CIDR-обхода
    /// <summary>
    /// Null means the server sent no flag, which stays distinct from an explicit false.
    /// </summary>
    public bool? BypassEnabled { get; init; }   // серверный флаг "обход можно использовать"
}

// Точка входа: сервер, куда ходит клиент.
internal sealed class NodePayload
{
    public string? Region { get; set; }
    public string? City { get; set; }
    public string? Host { get; set; }
    public int LatencyMs { get; set; }
    public string? Fingerprint { get; set; }
}

// JSON-контекст для API и кэшей.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(TokenPayload))]
[JsonSerializable(typeof(LoginClaimPayload))]
[JsonSerializable(typeof(PayLinkPayload))]
[JsonSerializable(typeof(CabinetLinkPayload))]
[JsonSerializable(typeof(SupportPayload))]
[JsonSerializable(typeof(SupportCacheFile))]
[JsonSerializable(typeof(SupportMessagePayload))]
[JsonSerializable(typeof(SupportAttachmentInfoPayload))]
[JsonSerializable(typeof(SupportPostPayload))]
[JsonSerializable(typeof(SupportAttachmentPayload))]
[JsonSerializable(typeof(StatePayload))]
[JsonSerializable(typeof(BypassRangesPayload))]
[JsonSerializable(typeof(BypassPreferencePayload))]
[JsonSerializable(typeof(BypassCacheFile))]
[JsonSerializable(typeof(WhoAmIPayload))]
[JsonSerializable(typeof(NodePayload))]
internal sealed partial class ApiJsonContext : JsonSerializerContext;
