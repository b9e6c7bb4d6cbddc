using H5;

namespace Mosaik.Helpers
{
    /// <summary>
    /// encodeURIComponent leaves ! ' ( ) * as they are, so each is replaced with % plus lowercase
    /// hex. For example, '(' becomes %28 and '*' becomes %2a.
    /// </summary>
    public class CodeUrlQueryEncoder
    {
        /// <summary>
        /// This encodes a string to URL format, but then further replaces any characters that .Net wouldn't have
        /// otherwise encoded so that generated strings match the output of .Net.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string UrlEncodeCode(string str) =>
             Script.Write<string>(
                    "encodeURIComponent({0}).replace(/[!'()*]/g, function(c) {return '%' + c.charCodeAt(0).toString(16);});",
                    str);
    }
}
