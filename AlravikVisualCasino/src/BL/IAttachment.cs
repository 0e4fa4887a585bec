/*
 * Declares attachment metadata plus content held as a byte array or a Stream; AttachmentSize is an
 * int, so it cannot exceed int.MaxValue bytes.
 */
using System;
using System.IO;

namespace Alravik.VisualCasino.BL
{
    public interface IAttachment
    {
        string FileName                 { get; set; }
        string Description              { get; set; }

        int AttachmentSize              { get; set; }

        DateTime CreationDate			{ get; set; }
        byte[] FileBytes                { get; set; }
        Stream FileStreamTemp           { get; set; }
    }
}
