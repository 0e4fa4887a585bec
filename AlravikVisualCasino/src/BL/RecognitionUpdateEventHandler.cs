/*
 * Declares a handler that takes a sender and RecognitionUpdateEventArgs and returns a
 * FacialRecognitionError.
 */
namespace Alravik.VisualCasino.BL
{
    public delegate FacialRecognitionError RecognitionUpdateEventHandler(object sender, RecognitionUpdateEventArgs recognitionUpdateEventArgs);
}
