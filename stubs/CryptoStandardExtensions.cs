// Stand-in for iTextSharp 5's CryptoStandard.CADES: the port spells the member Cades.
namespace iTextSharp.text.pdf.security
{
    public static class CryptoStandardExtensions
    {
        extension(CryptoStandard)
        {
            public static CryptoStandard CADES => CryptoStandard.Cades;
        }
    }
}
