/*
 * Holds one parsed release or patch entry: its name, encoded version number, release date,
 * description and download locations.
 */
namespace MelleRix
{
	public class VersionInfo
	{
		public string		csSWToolName								{ set; get; }
		public ulong		lLatestVersion								{ set; get; }
		public string		csReleaseDate								{ set; get; }
		public string		csDescription								{ set; get; }
		public string		csFileURL									{ set; get; }
		public string		csDownloadName								{ set; get; }
		public string		csDownloadURL								{ set; get; }

		public VersionInfo()
		{
		}

		/// <summary>
		/// Resets every field to an empty string or zero, and callers treat a zero version as no
		/// entry.
		/// </summary>
		public void Clean()
		{
			csSWToolName = "";
			lLatestVersion = 0;
			csReleaseDate = "";
			csDescription = "";
			csFileURL = "";
			csDownloadName = "";
			csDownloadURL = "";
		}
		
	}
}
