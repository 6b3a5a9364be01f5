namespace OneMoreSync.Core.Licensing;

/// <summary>The result of moving a PC onto or off a licence key.</summary>
public sealed record LicenseActionResult(bool Success, string Message, bool CouldNotReach = false);
