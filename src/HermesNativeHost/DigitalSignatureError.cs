namespace HermesNativeHost
{
    /// <summary>
    /// The state of a signer's last call; NO_ERROR_DS (0) is success.
    /// </summary>
    public enum DigitalSignatureError
    {
        NO_ERROR_DS = 0,
        UNAUTHORIZED_DOMAIN_DS,
        CERTIFICATE_STORE_ERROR_DS,
        CERTIFICATE_NOT_FOUND_DS,
        INVALID_DIGEST_DS,
        MISSING_PIN_DS,
        INVALID_PIN_DS,
        SIGNATURE_ERROR_DS
    }
}
