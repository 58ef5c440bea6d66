using System;
using System.Linq;

using BibleGatewayAccess;

namespace GatewayClient
{
    /// <summary>
    /// Does the native client's part: it creates BibleGatewayAccess and uses it only through
    /// IBibleGatewayAccess, as a COM client does, and prints what comes back.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: GatewayClient.exe versions|books|verses BASEURL URL [--callback] [--debug]\n"
            + "       GatewayClient.exe stylesheets";

        public static int Main(string[] args)
        {
            IBibleGatewayAccess gateway = new BibleGatewayAccess.BibleGatewayAccess();

            if (args.Length == 1 && args[0] == "stylesheets")
            {
                Console.WriteLine(gateway.GetVersionTransformXML());
                Console.WriteLine(gateway.GetChapterTransformXML());
                Console.WriteLine(gateway.GetVerseTransformXML());
                return 0;
            }
            if (args.Length < 3 || !new[] { "versions", "books", "verses" }.Contains(args[0]))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            gateway.Initialise(args.Contains("--debug"));
            string baseURL = args[1], url = args[2], xml;
            if (args.Contains("--callback"))
            {
                // The native side of the callback prints the page it is called back with. The
                // delegate is kept alive until the call has returned.
                NativeXMLRetrievedCallback callback = page => Console.WriteLine(page);
                int callbackPtr = NativeCallback.Address(callback);
                xml = args[0] == "versions" ? gateway.RetrieveVersionsCBV4(baseURL, url, "4", callbackPtr)
                    : args[0] == "books" ? gateway.RetrieveBookChapterListCBV4(baseURL, url, "4", callbackPtr)
                    : gateway.RetrieveVersesCBV4(baseURL, url, "4", callbackPtr);
                GC.KeepAlive(callback);
            }
            else
            {
                xml = args[0] == "versions" ? gateway.RetrieveVersionsV4(baseURL, url, "4")
                    : args[0] == "books" ? gateway.RetrieveBookChapterListV4(baseURL, url, "4")
                    : gateway.RetrieveVersesV4(baseURL, url, "4");
            }
            Console.WriteLine(xml);
            return 0;
        }
    }
}
