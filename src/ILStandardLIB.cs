using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace ILStandardLIB
{
	public static class ilStandardLIB
	{
		public static ResourceManager RsrcMngr = new ResourceManager("HostExn.Resources", typeof(ilStandardLIB).Assembly);

		/// <summary>
		/// The value of name=value in the separator-split text, "" when it is not there.
		/// </summary>
		public static string ReadToken(string name, string text, string separator)
		{
			foreach (string token in (text ?? "").Split(new[] { separator }, StringSplitOptions.None))
				if (token.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
					return token.Substring(name.Length + 1);
			return "";
		}

		public static int s2i(string text, int fallback)
		{
			int value;
			return int.TryParse(text, out value) ? value : fallback;
		}

		public static string RegKey(string subKey)
		{
			return "HKEY_CURRENT_USER\\Software\\" + subKey;
		}

		/// <summary>
		/// An element of the appSettings in the named application's config file beside the DLL, "" when there is none.
		/// </summary>
		public static string ReadAppSettingsElement(string applicationName, string element)
		{
			ExeConfigurationFileMap map = new ExeConfigurationFileMap();
			map.ExeConfigFilename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + applicationName + ".exe.config";
			KeyValueConfigurationElement setting = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings[element];
			return setting == null ? "" : setting.Value;
		}
	}

	public class WindowWrapperEx : IWin32Window
	{
		public WindowWrapperEx(IntPtr handle)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; private set; }
	}
}
