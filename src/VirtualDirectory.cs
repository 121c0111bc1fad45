/*
 * Holds one shared static string that callers can read or overwrite; instances hold nothing.
 */
using System;

namespace WebConnectDbSetup
{
    public class VirtualDirectory
    {
        public static String value = "CalterixCM";
        public VirtualDirectory()
        {
        }
    }
}
