/*
 * Turns backslashes into forward slashes for paths written into my.ini.
 */
namespace InstalacaoUtil
{
    public static class Extensions
    {
        public static string ReversePath(this string path)
        {
            return path.Replace("\\", "/");
        }
    }
}
