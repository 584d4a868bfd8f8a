namespace GaldaVio.Imaging.Redaction;

/// <summary>What a sensitive match in recognized text is.</summary>
internal enum SensitiveTextKind
{
    Email,
    CredentialUrl,
    CardNumber,
    PaymentCard,
    CardSecurity,
    Iban,
    GitHubToken,
    ApiKey,
    Jwt,
    PrivateKeyBlock,
    SecretAssignment,
    NationalId,
    DateOfBirth,
    Address,
    Phone,
    IpAddress,
}
