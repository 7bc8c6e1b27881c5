// Stand-in configuration for this machine, compiled in place of src/GeneratedConfig.cs with
// -p:GeneratedConfig=<this file>: the launcher talks to the stand-in update server on loopback
// and trusts the public half of signing-key.xml beside this file.
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ClassicPatcher
{
    internal static class GeneratedConfig
    {
        public const string Endpoint = "http://127.0.0.1:8765/flyff/patcher/classic/";
        public const string Website = "https://game-portal.example/main/index";
        /// <summary>
        /// Returns a fresh PublicKey per call, so one caller changing its fields never affects
        /// another's manifest check.
        /// </summary>
        public static PublicKey Key()
        {
            // keyId is the SHA-256 of the modulus bytes, as UpdateServer.Key computes it.
            return new PublicKey { keyId = "d34b612f1e809f05b619961e8ee64d10190e30e89aad0516cb253773bcb0ed4a", n = "8QCGgWLvMniibQTGNGf_NWw9-Dgi0h9xucsLhYaqrewt11skQYyl4fqtn72fU8HKYFCg-t8FTlNO1GhPFdmhV9nZIvp9scbo5AkjdNUCzFD6VEkmH-rb6CQn458NHZ3yvGgQJJf4aUXMNETseBAiPPYafcIMMgxkhAhbHLe1t7KcXKSBD30hH57OhIatMQLoMBK2C-H2gkIlonA5JCz3CNFGqyCeB0JhS9HyLa-jfoEs-1X7p8D0M71lLZ00SEDY8hxjNfYF7hkfSjAwQLdtLho8890nu6tu9apLU9a9kcA63l7HwKJK2QMglFbnNRuuLf1jWCbg3X6ep18OWYiWQQ", e = "AQAB" };
        }
    }
}
