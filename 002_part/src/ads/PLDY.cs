namespace ads
{
    /// <summary>A product's category mapping row (product name and code, category ids and name).</summary>
    public class PLDY
    {
        public int id;
        public string plmc = "";
        public string cpdm = "";
        public string lmid = "";
        public string dxmlmid = "";
        public string lmmc = "";
    }
}
