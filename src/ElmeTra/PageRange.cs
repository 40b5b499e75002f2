namespace ElmeTra
{
    /// <summary>
    /// One entry of the parameter file's page list: a 1-based, inclusive range of pages.
    /// </summary>
    class PageRange
    {
        private int nStartPage;
        private int nEndPage;

        public PageRange(int startPage, int endPage)
        {
            this.nStartPage = startPage;
            this.nEndPage = endPage;
        }

        public int GetStartPage()
        {
            return nStartPage;
        }

        public int GetEndPage()
        {
            return nEndPage;
        }
    }
}
