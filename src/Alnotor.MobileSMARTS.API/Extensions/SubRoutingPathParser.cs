/*
 * Passes the settings to UriPathParser and adds no behaviour of its own.
 */
using Microsoft.OData.UriParser;

namespace Alnotor.MobileSMARTS.API.Extensions
{
    public class SubRoutingPathParser : UriPathParser
    {
        public SubRoutingPathParser(ODataUriParserSettings settings) : base(settings)
        {
        }
    }
}
