/*
 * Holds a product's style code, name and link.
 */
namespace 产品图片生成
{
    public class ProductRecord2
    {
        private string styleCode;
        private string productName;
        private string link;

        public string StyleCode { get => styleCode; set => styleCode = value; }
        public string ProductName { get => productName; set => productName = value; }
        public string url { get => link; set => link = value; }
        public ProductRecord2() { }
        /// <summary>
        /// arr must have at least three elements, read in order as style code, product name and
        /// url; any extra elements are ignored.
        /// </summary>
        public ProductRecord2(string[] arr) { StyleCode = arr[0]; ProductName = arr[1]; url = arr[2]; }
    }
}
