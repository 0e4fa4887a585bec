/*
 * Lists facial-recognition error kinds by position, with None as the default 0.
 */
namespace Alravik.VisualCasino.BL
{
    public enum FacialRecognitionError
    {
        None,
        CreateTemplate,
        GeneratePersonId,
        InvalidPersonId,
        InterfaceUnavailable,
        NotLicensed
    }
}
