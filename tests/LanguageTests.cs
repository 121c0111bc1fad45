/*
 * Writes a language file in the working directory, reads entries back through InitLanguage and
 * ReadLanguage, and deletes the file even when an assertion fails.
 */
using System.IO;
using Xunit;
using WebConnectDbSetup;

namespace WebConnectDbSetup.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void LanguageFileGivesTheTextAfterTheFirstEqualsSignAndSkipsComments()
        {
            // The key is the section and the name joined by an underscore, the first line is
            // commented out with a semicolon, and the value keeps its own equals sign.
            File.WriteAllLines("WebConnectDBSetup.txt", new string[] { ";Setup_Caption=comment", "Setup_Caption=a = b" });
            try
            {
                WebConnectDatabase Db = new WebConnectDatabase();
                Db.InitLanguage();
                string Text;
                Assert.True(Db.ReadLanguage("Setup", "Caption", out Text));
                Assert.Equal("a = b", Text);
                // A section that starts with a semicolon does not reach the commented line.
                Assert.False(Db.ReadLanguage(";Setup", "Caption", out Text));
                Assert.False(Db.ReadLanguage("Setup", "NoCatalog", out Text));
            }
            finally
            {
                File.Delete("WebConnectDBSetup.txt");
            }
        }
    }
}
