// Stand-in for the maker's EPNetUtils library: only the members that NativeOFR.cs calls.
using System;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace EPNetUtils.Core
{
    public class LoggerBase
    {
        public void DebugFormat(Type source, string format, params object[] args) { Write("DEBUG", source, format, args); }
        public void InfoFormat(Type source, string format, params object[] args) { Write("INFO", source, format, args); }
        public void ErrorFormat(Type source, string format, params object[] args) { Write("ERROR", source, format, args); }

        private static void Write(string level, Type source, string format, object[] args)
        {
            Console.WriteLine("{0} {1}: {2}", level, source.Name, string.Format(format, args));
        }
    }
}

namespace EPNetUtils.Helper.Log
{
    public static class CallbackLogManager
    {
        public static readonly EPNetUtils.Core.LoggerBase Instance = new EPNetUtils.Core.LoggerBase();
    }
}

namespace EPNetUtils.Helper
{
    public static class AssemblyHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCallingAssemblyPath()
        {
            return Assembly.GetCallingAssembly().Location;
        }
    }

    public class ConfigurationManagerHelper
    {
        private readonly KeyValueConfigurationCollection _settings;

        public ConfigurationManagerHelper(string configurationFile)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = configurationFile };
            _settings = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
        }

        public static string GetConfigurationFile(string assemblyPath)
        {
            return assemblyPath + ".config";
        }

        public T GetAppSetting<T>(string key, T defaultValue, bool useConfigManager = false)
        {
            string value = _settings[key]?.Value ?? (useConfigManager ? ConfigurationManager.AppSettings[key] : null);
            return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
