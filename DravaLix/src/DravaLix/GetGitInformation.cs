/*
 * Adds to the generated git info a release flag, true for three branch names, and the build date
 * parsed from its string.
 */
using System.Diagnostics.CodeAnalysis;

namespace DravaLix
{
	public class GetGitInformation : Git.GitInfo
	{
		public static bool IsRelease => (Branch == "release11") || (Branch == "release12") || (Branch == "Development");
		public static System.DateTime BuildDate { get; } = System.DateTime.Parse(BuildDateStr);
	}
}
