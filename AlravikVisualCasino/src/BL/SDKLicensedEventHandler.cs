/*
 * Declares a handler that takes only a sender and returns a FacialRecognitionError.
 */
namespace Alravik.VisualCasino.BL
{
    public delegate FacialRecognitionError SDKLicensedEventHandler(object sender);
}
