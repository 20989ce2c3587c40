namespace TorraLix.Licensing;

/// <summary>Wire values of <see cref="ErrorResponseDto.Error"/> that refine a 401/403 refusal.</summary>
internal static class ErrorCodes
{
    public const string InvalidKey = "invalid_key";
    public const string InvalidCredentials = "invalid_credentials";
    public const string LicenseRevoked = "license_revoked";
    public const string HwidMismatch = "hwid_mismatch";
}
