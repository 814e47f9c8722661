/*
 * Keeps a process-wide, lock-guarded cache of named string settings. GetSetting reads a name from
 * a current-user registry key once and caches the value, or the default when the value is blank.
 * AddSetting overrides or clears the cached value in memory without writing to the registry.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace GMap.NET
{
	public static class AppSettings
	{
		// Methods
		public static string GetSetting(string name, string defval)
		{
			string result;
			try
			{
				lock (m_data)
				{
					if (m_data.ContainsKey(name))
					{
						result = m_data[name];
					}
					else
					{
						string text = (string)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\VELVORA Datentechnik\\GMap.NET", name, "");
						if (string.IsNullOrWhiteSpace(text))
						{
							text = defval;
						}
						m_data.Add(name, text);
						result = text;
					}
				}
			}
			catch (Exception)
			{
				result = defval;
			}
			return result;
		}

		public static void AddSetting(string name, string value)
		{
			try
			{
				lock (m_data)
				{
					if (m_data.ContainsKey(name))
					{
						m_data.Remove(name);
					}
					// A blank value leaves the name uncached, so the next GetSetting reads the
					// registry again.
					if (!string.IsNullOrWhiteSpace(value))
					{
						m_data.Add(name, value);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		// Fields
		private static Dictionary<string, string> m_data = new Dictionary<string, string>();
	}
}
