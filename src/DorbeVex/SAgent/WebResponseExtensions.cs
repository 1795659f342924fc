/*
 * A response succeeds only when its result header parses to a nonzero integer; a null or
 * unparsable response gives false.
 */
using System.Net;

namespace DorbeVex.SAgent
{
    public static class WebResponseExtensions
    {
        public static bool IsSuccessfull(this WebResponse wr)
        {
            if (wr == null) 
                return false;
            int result;
            int.TryParse(wr.Headers["result"], out result);
            return result != 0;
        }
    }
}
