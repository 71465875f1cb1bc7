namespace SelveFen.Platform.Windows;

/// <summary>
/// The production license-key store: the ECDSA P-256 public half of the key server's
/// signing pair. Only the public key lives here — clients verify tokens offline but
/// can never forge them.
/// </summary>
public static class LicenseKeyProvider
{
    public const string ProductionPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQZSLhKN50iAQnVy/ucp++7/8aLBn
        aCQQO6V5IUl4pSbTciLnnE8ssmqquMQ4JI17rilts5Va7SkNNagT1N4bQQ==
        -----END PUBLIC KEY-----
        """;
}
