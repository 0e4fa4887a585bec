/*
 * Declares a callback that receives a thumbnail, its attachment and EventArgs.
 */
using System;
using Alravik.VisualCasino.BL;

namespace Alravik.VisualCasino.BL
{
    public delegate void ThumbnailHandler(IThumbnail thumbnail, IAttachment attachment, EventArgs e);
}
