/*
 * Server-side result codes, where 0 means success. Codes 1 to 8 cover registrar access, taxpayer
 * number and shift or document sequence errors. Codes 9 to 11 cover validation of documents,
 * packages and query parameters, and 12 covers cryptography.
 */
namespace VELVARIA.LANLAREL
{
    public enum ServerErrorCode
    {
        Ok                                      = 0,
        TransactionsRegistrarAbsent             = 1,
        OperatorAccessToTransactionsRegistrarNotGranted = 2,
        InvalidTin                              = 3,
        ShiftAlreadyOpened                      = 4,
        ShiftNotOpened                          = 5,
        LastDocumentMustBeZRep                  = 6,
        CheckLocalNumberInvalid                 = 7,
        ZRepAlreadyRegistered                   = 8,

        DocumentValidationError                 = 9,
        PackageValidationError                  = 10,
        InvalidQueryParameter                   = 11,

        CryptographyError   = 12,
    }
}
