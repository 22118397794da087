/*
 * Data shapes for deserializing a JSON update manifest: version, channel, download URL, SHA-256
 * hash, and optional size, release time and notes. The changelog is split into added and fixed
 * lists, given once or per language under changelog_i18n. Non-nullable strings default to empty,
 * so a missing field reads as an empty string rather than null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace tabletka.Services;

/// <summary>Структурированный changelog для обновлений.</summary>
public sealed class UpdateChangelog
{
    public List<string>? Added { get; set; }

    public List<string>? Fixed { get; set; }
}

/// <summary>Манифест обновления в формате JSON.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;

    /// <summary>Канал обновления.</summary>
    public string? Channel { get; set; }

    public string Url { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public long? Size { get; set; }

    public string? ReleasedAt { get; set; }

    /// <summary>Однострочный summary.</summary>
    public string? Notes { get; set; }

    /// <summary>Структурированный changelog.</summary>
    public UpdateChangelog? Changelog { get; set; }

    /// <summary>Мультиязычный changelog для UI-локализации.</summary>
    [JsonPropertyName("changelog_i18n")]
    public Dictionary<string, UpdateChangelog>? ChangelogI18n { get; set; }
}
