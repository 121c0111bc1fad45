namespace WebConnectDbSetup
{
    /// <summary>
    /// One IIS web site found by IISConfig: its metabase path and its home directory.
    /// </summary>
    class WebSiteInfo
    {
        public string WebSite;
        public string Path;
    }
}
