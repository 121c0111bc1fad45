/*
 * Plain holder for one key string and its value string.
 */
namespace WebConnectDbSetup
{
    class CWebLang
    {
        public string Key;
        public string Value;
    }
}
