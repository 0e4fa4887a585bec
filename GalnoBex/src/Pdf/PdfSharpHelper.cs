/*
 * Merges PDF files into one new file by copying every page of each input, in list order, then
 * saving it.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Collections.Generic;

namespace GalnoBex.Pdf
{
    public class PdfSharpHelper
    {
        public static void MergeFiles(string newFileName, List<string> filesToMerge)
        {
            using (PdfDocument outputDocument = new PdfDocument())
            {
                foreach (string file in filesToMerge)
                    using (PdfDocument inputDocument = PdfReader.Open(file, PdfDocumentOpenMode.Import))
                        for (int i = 0, count = inputDocument.PageCount; i < count; i++)
                        {
                            PdfPage page = inputDocument.Pages[i];
                            outputDocument.AddPage(page);
                        }

                outputDocument.Save(newFileName);
            }
        }
    }
}
