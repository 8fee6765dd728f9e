// STAND-IN: the line protocol of the stand-ins: between the Process Debug Manager stand-in (MachineDebugManager.cs) and the
// stand-in script host (stubs/ScriptHost), and between stubs/System.Management.Automation and stubs/PowerShellEngine;
// all of them compile this file. One message a line, fields split by tabs.
using System.Text;

namespace ActiveScriptLibLib
{
	internal static class Wire
	{
		// The script host connects to the loopback port that the manager puts in this variable of its process.
		public const string PortVariable = "ACTIVESCRIPT_STANDIN_PORT";

		public static string Encode(params object[] fields)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < fields.Length; i++)
			{
				if (i > 0) sb.Append('\t');
				sb.Append(System.Convert.ToString(fields[i], System.Globalization.CultureInfo.InvariantCulture).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"));
			}
			return sb.ToString();
		}

		public static string[] Decode(string line)
		{
			string[] fields = line.Split('\t');
			for (int i = 0; i < fields.Length; i++)
			{
				StringBuilder sb = new StringBuilder();
				string f = fields[i];
				for (int j = 0; j < f.Length; j++)
				{
					if (f[j] == '\\' && j + 1 < f.Length)
					{
						char c = f[++j];
						sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
					}
					else sb.Append(f[j]);
				}
				fields[i] = sb.ToString();
			}
			return fields;
		}
	}
}
