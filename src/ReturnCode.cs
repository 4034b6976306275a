/*
 * Outcomes of a version check, whose number Program.Main returns as its exit code, and the
 * dialogs' status codes.
 */
namespace MelleRix
{
	public enum ReturnCode
	{
		decodeIntNo_Access,
		decodeIntNo_Decrypt,
		decodeIntNo_Analyze,
		checkRegPeriod,
		needNotCheck,
		queryWebService,
		getLatestVer,
		scanVerNum_ErrCurVer,
		scanVerNum_ErrLatestVer,
		scanVerNum_OKOlder,
		scanVerNum_OKNewer
	}

	public enum StatusCode
	{
		success,
		generalError
	}
}
