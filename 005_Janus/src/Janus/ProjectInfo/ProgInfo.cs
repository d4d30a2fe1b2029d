namespace Janus.ProjectInfo
{
	/// <summary>
	/// The program's version, as the assembly carries it.
	/// </summary>
	public static class ProgInfo
	{
		public static readonly string version = typeof(ProgInfo).Assembly.GetName().Version.ToString();
	}
}
