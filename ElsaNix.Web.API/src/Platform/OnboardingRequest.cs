/*
 * Defines the onboarding request shape: optional channel and activity, plus optional per-service
 * choices keyed by string, each pairing a status with a mode.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Exceptions;
using Microsoft.AspNetCore.Http;

namespace ElsaNix.Web.API.Platform;

public sealed record OnboardingChoice(string Status, string Mode);

public sealed record OnboardingRequest(
    string? Channel,
    string? Activity,
    Dictionary<string, OnboardingChoice>? Services);
