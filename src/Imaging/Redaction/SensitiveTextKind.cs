namespace GaldaVio.Imaging.Redaction;

/// <summary>
/// What kind of sensitive text a match is. Some callers use a longer name for the same kind
/// (GitHubToken for Jwt, PrivateKeyBlock, SecretAssignment, CardNumber for PaymentCard,
/// DateOfBirth); those share the value.
/// </summary>
internal enum SensitiveTextKind
{
    Email,
    CredentialUrl,
    PaymentCard,
    CardNumber = PaymentCard,
    CardSecurity,
    Iban,
    Jwt,
    GitHubToken = Jwt,
    ApiKey,
    PrivateKey,
    PrivateKeyBlock = PrivateKey,
    Secret,
    SecretAssignment = Secret,
    NationalId,
    BirthDate,
    DateOfBirth = BirthDate,
    Address,
    Phone,
    IpAddress
}
