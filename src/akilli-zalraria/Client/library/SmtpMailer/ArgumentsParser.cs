/*
 * Turns -key=value arguments into a StringDictionary, skipping any without a leading dash; a
 * repeated key keeps its last value.
 */
using System.Collections.Specialized;

namespace lorsarix.Utils
{
	public static class ArgumentsParser
	{
		public static StringDictionary Parse(string[] args)
		{
			StringDictionary arguments = new StringDictionary();
			foreach (string arg in args)
			{
				if (!arg.StartsWith("-"))
					continue;
				// The first '=' splits key from value, so -a=b=c gives key a and value b=c.
				int index = arg.IndexOf('=');
				if (index < 0)
					arguments[arg.Substring(1)] = string.Empty;
				else
					arguments[arg.Substring(1, index - 1)] = arg.Substring(index + 1);
			}
			return arguments;
		}
	}
}
