/*
 * Pairs an integer ID with a password string, both given to the constructor.
 */
namespace WebConnectDbSetup
{
    public class PasswordIDPair
    {
        public int ID;

        public string Pass;

        public PasswordIDPair(int iD, string str)
        {
            ID = iD;
            Pass = str;
        }
    }
}
