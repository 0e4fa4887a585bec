/*
 * Minimal NativeWindow subclasses; HoverBalloon keeps its tooltip window handle in a BalloonTool.
 */
using System.Windows.Forms;

namespace Renronia.BalloonHint;

internal class BalloonTool : NativeWindow
{
    public BalloonTool()
    {
    }
}

internal class InPlaceTool : NativeWindow
{
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
    }
}
