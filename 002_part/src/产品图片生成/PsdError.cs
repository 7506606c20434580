/*
 * Exception that carries only a message, passed to Exception.
 */
using System;

namespace 产品图片生成
{
    public class PsdError : Exception
    {
        public PsdError(string msg) : base(msg)
        {
        }
    }
}
