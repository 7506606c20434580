/*
 * Holds one login or registration reply; the string fields start as empty text, so an unset field
 * reads as "" rather than null.
 */
namespace 产品图片生成
{
    /// <summary>登录/注册结果（WELNEREXLogin.ParseEnvelope 填写）</summary>
    public class WELNEREXLoginResult
    {
        public bool Ok;
        public string Error = "";
        public int Uid;
        public string UserName = "";
        /// <summary>Unix 秒</summary>
        public int ExpireTime;
        public string VipExpireTime = "";
        public int IsVip;
        public int AsstQuota;
        public double Points;
    }
}
