/*
 * Declares an event handler that carries DllAccessEventArgs and returns nothing.
 */
namespace Alravik.VisualCasino
{
    public delegate void DllAccessHandler(object sender, DllAccessEventArgs e);
}
