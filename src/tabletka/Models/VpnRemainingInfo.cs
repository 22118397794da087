using System;

namespace tabletka.Models;

/// <summary>Time left on a subscription, as SubscriptionParser.ParseRemainingInfo computes it.</summary>
public sealed record VpnRemainingInfo(
    bool HasExpiry,
    bool IsExpired,
    int DaysLeft,
    int HoursLeft,
    DateTime? ExpiresAtLocal);
