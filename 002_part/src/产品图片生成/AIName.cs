/*
 * Builds saved-file names from a job id, a time and a title or function name, and maps function
 * names to short tags and project codes. Every method here is a pure string function.
 * BuildSystemName combines Slug and FuncName, and AIHistory forwards its own name helpers here.
 */
using System;

namespace 产品图片生成
{
    // AI 历史相关的纯函数: 文件名规则、slug、功能名/分类映射
    public static class AIName
    {
        /// <summary>
        /// 保存文件名规则 v12.20: {jobId}-{yyyy-MM-dd--HH-mm-ss}-{结果Title slug}
        /// resultTitle 为空时 → 回退用功能名 slug。
        /// </summary>
        public static string BuildSystemName(long jobId, DateTime at, string resultTitle, string func)
        {
            // For example, job 4242 with an empty title and func AI.Infographic gets the tail
            // "infographic". The name is then 4242, the time as yyyy-MM-dd--HH-mm-ss, and that
            // tail, joined by dashes.
            string tail = Slug(resultTitle, 12);
            if (tail.Length == 0)
            {
                string tag = Slug(FuncName(func), 12);
                tail = tag.Length > 0 ? tag : "ai";
            }
            return string.Format("{0}-{1:yyyy-MM-dd--HH-mm-ss}-{2}", jobId, at, tail);
        }

        /// <summary>
        /// Keeps at most n characters, counting only the ones kept. It drops control characters,
        /// spaces and characters Windows forbids in file names, so Slug("My Poster: v2", 12) gives
        /// "MyPosterv2".
        /// </summary>
        public static string Slug(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            int cnt = 0;
            foreach (char c in s)
            {
                if (cnt >= n) break;
                if (char.IsControl(c)) continue;
                if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"'
                    || c == '<' || c == '>' || c == '|' || c == ' ' || c == '\t' || c == '\r' || c == '\n')
                    continue;
                sb.Append(c);
                cnt++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses an exact, case-sensitive match; null or any other name gives "ai".
        /// </summary>
        public static string FuncName(string func)
        {
            switch (func)
            {
                case "AI.OriginalRatio":  return "original";
                case "AI.Infographic":    return "infographic";
                case "AI.YoutuQwen3.5":   return "youtu";
                case "AI.YoutuText":      return "youtuText";
                case "AI.Other":          return "other";
                default:                  return "ai";
            }
        }

        /// <summary>
        /// Unlike AIHistory.ProjectOf, which fills new rows, this maps AI.Infographic to "original"
        /// and gives an empty string for unknown names.
        /// </summary>
        public static string ProjectOf(string func)
        {
            switch (func)
            {
                case "AI.OriginalRatio":  return "original";
                case "AI.Infographic":    return "original";
                case "AI.YoutuQwen3.5":   return "youtu_image";
                case "AI.YoutuText":      return "youtu_text";
                case "AI.Other":          return "other";
                default:                  return "";
            }
        }
    }
}
