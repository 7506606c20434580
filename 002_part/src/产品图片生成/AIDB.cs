/*
 * Groups two ads-namespace values with a list view item; it has no behavior.
 */
namespace 产品图片生成
{
    public class AIDB
    {
        public ads.XSp PrimaryInfo { get; set; }
        public ads.SPTP PrimaryType { get; set; }
        public System.Windows.Forms.ListViewItem ListItem { get; set; }
    }
}
