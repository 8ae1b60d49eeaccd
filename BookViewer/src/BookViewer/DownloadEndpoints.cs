/*
 * Fixed service endpoints for registering download info, reporting a finished download and
 * starting the two kinds of download; as const fields they are compiled into each caller.
 */
namespace BookViewer
{
	internal static class DownloadEndpoints
	{
		internal const string NotifyRegistDownloadInfoUrl = "http://delivery.example/interface/notify_registcomp_dlinfo.asp";
		internal const string NotifyDownloadCompleteUrl = "http://delivery.example/interface/notify_dlcomp_jallelix.asp";
		internal const string StartJallelixDownloadUrl = "http://delivery.example/interface/start_dl_jallelix.asp";
		internal const string StartTranslationDownloadUrl = "http://delivery.example/interface/start_dl_translation.asp";
	}
}
