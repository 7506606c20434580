/*
 * Plain holder for a tag and the three category strings associated with it.
 */
namespace 产品图片生成
{
    public class CategoryRecord
    {
        private string tag;
        private string category1;
        private string category2;
        private string category3;

        public string Tag { get => tag; set => tag = value; }
        public string Category1 { get => category1; set => category1 = value; }
        public string Category2 { get => category2; set => category2 = value; }
        public string Category3 { get => category3; set => category3 = value; }
    }
}
