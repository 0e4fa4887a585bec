/*
 * Declares a handler that takes a sender and IdRecordUpdateEventArgs and returns a
 * FacialRecognitionError.
 */
namespace Alravik.VisualCasino.BL
{
    public delegate FacialRecognitionError IdRecordUpdateEventHandler(object sender, IdRecordUpdateEventArgs idRecordUpdateEventArgs);
}
