using System;
using System.Reflection;
using log4net;

namespace ClickShare
{
    class UpdateService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetUpdateUrlFromEnvironmentVariable()
        {
            string url = null;
            try
            {
                url = Environment.GetEnvironmentVariable("ClickShareClientUrl", EnvironmentVariableTarget.User);
            }
            catch (System.Security.SecurityException e)
            {
                Log.Error(e.Message, e);
            }

            return url;
        }
    }
}
