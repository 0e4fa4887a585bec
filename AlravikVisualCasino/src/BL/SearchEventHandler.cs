/*
 * Declares a sender-and-args event handler that carries SearchEventArgs and returns nothing.
 */
namespace Alravik.VisualCasino.BL
{
    public delegate void SearchEventHandler(object sender, SearchEventArgs e);
}
