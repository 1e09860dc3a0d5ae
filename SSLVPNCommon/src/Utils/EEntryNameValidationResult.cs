/*
 * Entry name check outcomes; the last three names are aliases for the first three values.
 */
namespace SSLVPNCommon.Utils
{
    public enum EEntryNameValidationResult
    {
        Ok,
        Empty,
        Duplicate,
        Valid = Ok,
        ValidEntryNameIsEmpty = Empty,
        ValidEntryNameAlreadyExists = Duplicate,
    }
}
