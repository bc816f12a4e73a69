/*
 * Holds one error as an immutable code, message and property triple.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;

namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>
/// Equality compares all three strings, so identical errors count as equal.
/// </summary>
public sealed record SalesErrorItem(
    string Code,
    string Message,
    string Property);
