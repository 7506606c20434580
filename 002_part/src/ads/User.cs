/*
 * Plain data holder for one login account; it has fields and no behavior.
 */
namespace ads
{
    /// <summary>登录账号（LogForm 填写，Form1 显示）</summary>
    public class User
    {
        public int id;
        public string zh = "";
        public string pass = "";
        public string mcode = "";
        public bool sfdq;
        public string viptmshow = "";
        public int point;
    }
}
