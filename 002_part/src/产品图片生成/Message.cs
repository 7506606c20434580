/*
 * Carries a role and its content text, stored in fields named ip and id.
 */
namespace 产品图片生成
{
    public class Message
    {
        private string id;
        private string ip;
        public string content { get => id; set => id = value; }
        public string role { get => ip; set => ip = value; }
    }
}
