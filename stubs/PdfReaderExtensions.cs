// Stand-in for iTextSharp 5's PdfReader.GetNumberOfPdfObjects, which the port lacks.
namespace iTextSharp.text.pdf
{
    public static class PdfReaderExtensions
    {
        /// <summary>
        /// The highest object number in the cross-reference table; object 0 is not counted.
        /// </summary>
        public static int GetNumberOfPdfObjects(this PdfReader reader)
        {
            return reader.XrefSize - 1;
        }
    }
}
