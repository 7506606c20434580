/*
 * Plain result holder: a ready flag, a state string, three integer counts and a path, with both
 * strings initialised from Localization.Strings.e().
 */
namespace 产品图片生成
{
    public class TplGateResult
    {
        public bool Ready;
        public string State=Localization.Strings.e();
        public int PsdOnDisk;
        public int Listed;
        public int Missing;
        public string AbsPath=Localization.Strings.e();
    }

}
