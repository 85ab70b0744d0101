/*
 * Describes one analytics event and serializes it, with its properties, into the JSON body that
 * AmplitudeApi.SendEvent posts. Each instance holds only the event type and an optional property
 * dictionary. The API key, app version, OS version and device ID are static and shared by all
 * events. The device ID is read when the type initializes; the other three are looked up on first
 * read inside ToString and cached once a lookup returns a non-empty value. Callers construct an
 * event, add properties, then call ToString.
 */
using ClickShare.Helpers;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using Microsoft.Win32;

namespace ClickShare.Amplitude
{
    public class AmplitudeEvent
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Runs once, at type initialization. It opens or creates the per-user registry key for
        /// writing and takes the device ID from the GetAmplitudeDeviceID extension on it. An
        /// exception here surfaces as a TypeInitializationException on first use of the class.
        /// </summary>
        private static readonly string deviceID = new Func<string>(() =>
        {
            using (RegistryKey subKey = Registry.CurrentUser.CreateSubKey(@"Software\Melvorix\ClickShare Client", true))
            {
                return subKey.GetAmplitudeDeviceID();
            }
        })();

        private string eventType;
        private Dictionary<string, string> eventProperties;
        private static string amplitudeAPIKey;
        private static string appVersion;
        private static string osVersion;

        public string AmplitudeAPIKey
        {
            get
            {
                // Scans the calling assembly's AssemblyMetadata attributes for the AmplitudeAPIKey
                // entry and caches its value. When no entry exists, the field stays null, so the
                // scan repeats on every later read and AppendFormat writes an empty key.
                if (string.IsNullOrEmpty(amplitudeAPIKey))
                {
                    foreach (AssemblyMetadataAttribute attr in Assembly.GetCallingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>())
                    {
                        if (attr.Key == "AmplitudeAPIKey")
                        {
                            amplitudeAPIKey = attr.Value;
                            break;
                        }
                    }

                    return amplitudeAPIKey;
                }
                else
                {
                    return amplitudeAPIKey;
                }
            }
        }

        private string AppVersion
        {
            get
            {
                // Same lazy lookup as the API key, but for the native-version metadata entry; the
                // result is logged each time the cache was empty.
                if (string.IsNullOrEmpty(appVersion))
                {
                    foreach (AssemblyMetadataAttribute attr in Assembly.GetCallingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>())
                    {
                        if (attr.Key == "ClickShareNativeVersion")
                        {
                            appVersion = attr.Value;
                            break;
                        }
                    }

                    Log.Info("ClickShare native version: " + appVersion);
                    return appVersion;
                }
                else
                {
                    return appVersion;
                }
            }
        }

        private string OsVersion
        {
            get
            {
                // Maps the kernel version to a Windows release name: 6.1 gives 7, 6.2 gives 8, 6.3
                // gives 8.1, and any 10.x gives 10. Other versions, such as 6.0, leave the field
                // null. The mapping and its log line then repeat on each call, and os_version is
                // written empty.
                if (string.IsNullOrEmpty(osVersion))
                {
                    int major = Environment.OSVersion.Version.Major;
                    switch (major)
                    {
                        case 6:
                            switch (Environment.OSVersion.Version.Minor)
                            {
                                case 1:
                                    osVersion = "7";
                                    break;
                                case 2:
                                    osVersion = "8";
                                    break;
                                case 3:
                                    osVersion = "8.1";
                                    break;
                            }
                            break;
                        case 10:
                            osVersion = string.Format("{0}", major);
                            break;
                    }

                    Log.Info("OS version: " + osVersion);
                    return osVersion;
                }
                else
                {
                    return osVersion;
                }
            }
        }

        public AmplitudeEvent(string eventType)
        {
            this.eventType = eventType;
        }

        public void AddEventProperties(string propertyName, string propertyValue)
        {
            // The dictionary is created on first add. An event with no properties keeps it null,
            // and ToString then skips the event_properties block.
            if (eventProperties == null)
            {
                eventProperties = new Dictionary<string, string>();
            }
            // Add does not overwrite: it throws ArgumentException on a repeated property name and
            // ArgumentNullException on a null name.
            eventProperties.Add(propertyName, propertyValue);
        }

        public override string ToString()
        {
            // The JSON is assembled by hand. The event type and the property names and values go
            // through JavaScriptStringEncode, so quotes or backslashes in them are escaped.
            StringBuilder sb = new StringBuilder("{");
            sb.AppendFormat("\"api_key\": \"{0}\",", AmplitudeAPIKey);
            sb.Append("\"events\": [ {");
            sb.AppendFormat("\"event_type\": \"{0}\",", HttpUtility.JavaScriptStringEncode(eventType));
            sb.AppendFormat("\"device_id\": \"{0}\",", deviceID);
            sb.Append("\"device_model\": \"Desktop App\",");
            sb.AppendFormat("\"app_version\": \"{0}\",", AppVersion);
            sb.Append("\"platform\": \"windows\",");
            sb.Append("\"os_name\": \"windows\",");
            sb.AppendFormat("\"os_version\": \"{0}\",", OsVersion);
            // The timestamp is the current UTC time through the ToUnixEpoch extension, written as
            // a quoted string. No comma follows it because the properties block brings its own
            // leading comma.
            sb.AppendFormat("\"time\": \"{0}\"", DateTime.UtcNow.ToUnixEpoch());

            // When the dictionary is null, the lifted comparison against a null count is false and
            // the loop is skipped. With properties a=1 and b=2, it appends ,"event_properties":
            // {"a": "1","b": "2"}, opening the object at index 0 and closing it at the last index.
            for (int i = 0; i < eventProperties?.Count; i++)
            {
                if (i == 0)
                {
                    sb.Append(",\"event_properties\": {");
                }
                // ElementAt walks the dictionary from its start on each step, so properties appear
                // in the dictionary's enumeration order.
                KeyValuePair<string, string> eventProperty = eventProperties.ElementAt(i);
                sb.AppendFormat("\"{0}\": \"{1}\"", HttpUtility.JavaScriptStringEncode(eventProperty.Key), HttpUtility.JavaScriptStringEncode(eventProperty.Value));
                if (i != eventProperties.Count - 1)
                {
                    sb.Append(",");
                }
                else
                {
                    sb.Append("}");
                }
            }

            // Closes the event object, the events array and the outer object.
            sb.Append("}]}");
            return sb.ToString();
        }
    }
}
