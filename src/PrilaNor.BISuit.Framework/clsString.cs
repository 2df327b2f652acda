using System.IO;
using System.Linq;

namespace PrilaNor.BISuit.Framework
{
    public class clsString
    {
        /// <summary>
        /// Joins two path parts with the split char (an empty first part gives a leading split char)
        /// </summary>
        public static string CombinePathWithChar(string firstPath, string secondPath, char splitChar)
        {
            return (firstPath ?? string.Empty).TrimEnd('\\', '/') + splitChar + (secondPath ?? string.Empty).TrimStart('\\', '/');
        }

        /// <summary>
        /// Joins two path parts into a slash path (SFTP, URLs), backslashes turned into slashes
        /// </summary>
        public static string CombinePathWithSlash(string firstPath, string secondPath)
        {
            firstPath = StdPathWithSplitChar(firstPath, "/").TrimEnd('/');
            secondPath = StdPathWithSplitChar(secondPath, "/").TrimStart('/');
            return string.IsNullOrEmpty(firstPath) ? secondPath : firstPath + "/" + secondPath;
        }

        public static string StdPathWithSplitChar(string pathName, string splitChar)
        {
            return (pathName ?? string.Empty).Replace("\\", splitChar).Replace("/", splitChar);
        }

        public static string CleanNewLineEnterTab(string content)
        {
            return (content ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\t", string.Empty).Trim();
        }

        /// <summary>
        /// Removes the characters that a folder or file name can't hold, keeping the path splitters
        /// </summary>
        public static string GetSaftyPathName(string pathName)
        {
            pathName = CleanNewLineEnterTab(pathName);
            char[] invalidChars = Path.GetInvalidFileNameChars().Concat(new char[] { ':', '*', '?', '"', '<', '>', '|' })
                .Where(c => c != '\\' && c != '/').ToArray();
            return new string(pathName.Where(c => !invalidChars.Contains(c)).ToArray());
        }

        /// <summary>
        /// Safe path name with the splitters turned into backslash
        /// </summary>
        public static string GetSaftyPathNameConvert(string pathName)
        {
            return StdPathWithSplitChar(GetSaftyPathName(pathName), "\\");
        }
    }
}
