/*
 * Carries a single settable count, cached_tokens.
 */
using System.Runtime.CompilerServices;

namespace 产品图片生成
{
    public class Prompt_tokens_details
    {

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Prompt_tokens_details()
        {
        }

        public int cached_tokens { get; set; }
    }
}
