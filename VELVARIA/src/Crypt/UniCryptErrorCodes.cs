namespace VELVARIA.Crypt
{
    /// <summary>
    /// Result codes of the signing library's functions, as the wrapper tests them. The values are
    /// those of the CryptErrors member with the same meaning, so GetCryptErrorString finds a
    /// message for them.
    /// </summary>
    public enum UniCryptErrorCodes
    {
        UC_SUCCESS = CryptErrors.CRYPT_OK,
        UC_WRONG_SECRET_KEY = CryptErrors.CRYPT_SK_NOT_MATCH,
        UC_WRONG_BUFFER_SIZE = CryptErrors.USC_BUFFER_CORRUPT,
        UC_CONTEXT_ERR_VERIFICATION_FAILED = CryptErrors.CRYPT_BAD_SIGN,
        UC_CERT_VERIFY_ERROR = CryptErrors.USC_CHK_ROOT_CERT,
        UC_CONTEXT_ERR_SENDREQUEST = CryptErrors.USC_TS_ENC_REQ,
        UC_CONTEXT_ERR_CONNECT = CryptErrors.USC_TS_SOCK
    }

    /// <summary>
    /// Logic-level result codes: an empty key list, and a rejected PIN/password, which
    /// TranslateError refines with the token's own error.
    /// </summary>
    public enum UA_LOGIC_Retcodes
    {
        LOGIC_E_NULL_OBJECT = CryptErrors.CRYPT_BUFFER_EMPTY,
        LOGIC_E_PIN_INVALID = CryptErrors.CRYPT_BAD_PASSWORD
    }
}
