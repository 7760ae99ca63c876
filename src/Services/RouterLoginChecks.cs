/*
 * Checks that the router may use fetch and gets a finished reply from the remote server's health
 * endpoint.
 */
using System.Text.RegularExpressions;

namespace ZalbeVia.Config.Services;

public static class RouterLoginChecks
{
    public static void VerifyInternet(IRouterConnection router)
    {
        if (Regex.IsMatch(router.Checked("/system device-mode print"), @"fetch:\s*no\b"))
            throw new InvalidOperationException("Enable Services to check MikroTik Internet.");
        // Any fetch error prints a sentinel instead, so only the status "finished" passes.
        if (router.Checked(":do { :local result [/tool fetch url=\"https://zalbevia.net/api/health\" output=user as-value check-certificate=no duration=10s]; :put ($result->\"status\"); } on-error={ :put \"MW_NO_INTERNET\"; }").Trim() != "finished")
            throw new InvalidOperationException("No Internet on MikroTik");
    }
}
