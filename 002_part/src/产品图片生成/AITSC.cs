using System.Windows.Forms;

namespace 产品图片生成
{
    /// <summary>
    /// 与「主题描述.Items」配合使用 ，因为Items只能装基础类型，一般为Text，所以需要一个对象来作为载体。
    /// </summary>
    public class AITSC
    {
        /// <summary>
        /// 菜单（menu choice）
        /// </summary>
        public string ConfigKey { get; set; }
        /// <summary>
        /// 提示词（tipsWords/tips）
        /// </summary>
        public string ConfigSource { get; set; }
        /// <summary>
        /// 构造
        /// </summary>
        public AITSC()
        {

        }
        /// <summary>
        /// 以字符串数组构造
        /// </summary>
        /// <param name="arr"></param>
        public AITSC(string[] arr)
        {
            // arr must hold at least two elements: a shorter array throws IndexOutOfRangeException
            // and a null array throws NullReferenceException. Extra elements are ignored.
            this.ConfigKey = arr[0];
            this.ConfigSource = arr[1];
        }
    }
}
