/*
 * Reads the update feed override from a user-scope environment variable. Null means the variable
 * is unset or unreadable, and on the nightly path Main then uses a built-in feed.
 */
using System;
using System.Reflection;
using System.Security;
using log4net;
using Microsoft.Win32;
using ClickShare.Helpers;

namespace ClickShare
{
    class UpdateService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetUpdateUrlFromEnvironmentVariable()
        {
            string updateFeedUrl = null;

            try
            {
                // User scope is read from the current user's stored environment, not this
                // process's block, so a variable set only in the launching shell is not seen here.
                updateFeedUrl = Environment.GetEnvironmentVariable("ClickShareClientUrl", EnvironmentVariableTarget.User);
            }
            catch (SecurityException se)
            {
                Log.Error(se.Message, se);
            }

            return updateFeedUrl;
        }
    }
}
