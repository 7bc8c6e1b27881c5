/*
 * Supplies the patcher's fixed settings: a base endpoint address, a website address, and a factory
 * for the public key, given as a key id plus modulus n and exponent e strings.
 */
namespace ClassicPatcher
{
    internal static class GeneratedConfig
    {
        public const string Endpoint = "http://203.0.113.10/flyff/patcher/classic/";
        public const string Website = "https://game-portal.example/main/index";
        /// <summary>
        /// Builds a new PublicKey on every call, so no caller shares or alters another caller's
        /// instance.
        /// </summary>
        public static PublicKey Key()
        {
            return new PublicKey { keyId = "776f29f080cc3c22c1e03a3da0755e7b67d1a1eeed9ebff6e6f6c400cc700047", n = "k4EGcDsKaKWwMddlhN0fHMwO_rmKro8LXJTifZBm3V3aZ4rhjvJw8cJXnAglsOkmPTBuJzjhi2e6FuKcFZfat0_YyjMad_40JfQU00db2JIoWknijB8w_QEnSd0uDvXkygmSlTX2GEdGRl9YngWDNvx0GsV6OykvIUH6rJ0rxe3OHo4O91pCjMF6o2k2E5GL1KckR7gSRepnJsqOcDBdaAnqj21KeahW9x1qY3eD_l79qcgn0p5iJv3qAXS8fvzZnqunWlL8XmlX5mbkd0MNnirP-XHHlSToby-c4lyBEwiHX0AqGry0ELuAJLhAv51Ev32TTm_erCEq8fo6a6MaOkk-TPxmoL4l5CjOO5-VQwwPaFkLKa0v9ZkwJSMVWMVBW2__y7IRt5KuzNJoIcdZov6ZDfPn_L_e9D1ClpTIoMd1jHVbw5N6iOfxzpCLmNUUDAltuqGXYv8XOmc-bxIbMC4bVX0iq567vk4LmA9JTwrxBu6a1EQV9PaMbzwjVJJx", e = "AQAB" };
        }
    }
}
